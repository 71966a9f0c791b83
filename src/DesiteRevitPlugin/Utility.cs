using System;
using System.Windows.Forms;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace DesiteRevitPlugin
{
    public static class Utility
    {
        public static string UniqueID_to_GUID(string uniqueID)
        {
            int len = 36;
            string guidStr = uniqueID.Substring(0, len);
            Guid guid = new Guid(guidStr);
            string idHex = uniqueID.Substring(len + 1);
            int id = int.Parse(idHex, NumberStyles.AllowHexSpecifier);
            int intGuid = int.Parse(uniqueID.Substring(28, 8), NumberStyles.AllowHexSpecifier);
            int intGuid2 = intGuid ^ id;
            string intGuid2Hex = intGuid2.ToString("x8");
            string guidStr2 = uniqueID.Substring(0, 28) + intGuid2Hex;
            return guidStr2;
        }

        public static string GUID_to_IFCGUID(string guidStr)
        {
            try
            {
                Guid guid = new Guid(guidStr);
                string str = IfcGuid.IfcGuid.ToIfcGuid(guid);
                return str;
            }
            catch
            {
                return "";
            }
        }

        public static void infoOnGuid(Document doc, string guid)
        {
            string txt = "UniqueId: " + guid + "\n";
            Element element = doc.GetElement(guid);

            if (element == null)
            {
                txt += "Not found!";
            }
            else
            {
                txt += "Id: " + element.Id?.ToString() + "\n";
                txt += "Name: " + element.Name + "\n";
                txt += "Category: ";
                if (element.Category != null)
                {
                    txt += element.Category.Name;
                }
                txt += "\n";
                txt += "Family: ";
                Parameter famName = element.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
                
                if (famName != null)
                {
                    txt += famName.AsString();
                }
                else
                {
                    txt += "null";
                }
                txt += "\n";
            }

            MessageBox.Show(txt, "Info On GUID", MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static View3D getStandard3dView(Document doc)
        {
            FilteredElementCollector views = new FilteredElementCollector(doc).OfClass(typeof(View3D));
            View3D v3d = null;
            foreach (View3D v in views)
            {
                if (v != null && !v.IsTemplate)
                {
                    if (v.Name == "{3D}")
                    {
                        // result
                        v3d = v;
                        break;
                    }
                    else
                    {
                        // fallback
                        if (v3d == null)
                        {
                            v3d = v;
                        }
                    }
                }
            }
            return v3d;
        }

        public static string makeValidName(string name)
        {
            if (!NamingUtils.IsValidName(name))
            {
                string tmpName = name.Replace(":", "");
                if (!NamingUtils.IsValidName(tmpName))
                {
                    tmpName = System.Guid.NewGuid().ToString();
                }
                name = tmpName;
            }
            return name;
        }

        public static string xsToText(string xs)
        {
            if (xs == "xs:boolean")
            {
                return "bool";
            }
            if (xs == "xs:date")
            {
                return "string (date)";
            }
            if (xs == "xs:dateTime")
            {
                return "string (datetime)";
            }
            if (xs == "xs:double")
            {
                return "double";
            }
            if (xs == "xs:long")
            {
                return "int";
            }
            if (xs == "xs:string")
            {
                return "string";
            }
            if (xs == "xs:anyURI")
            {
                return "uri";
            }
            if (xs == "xs:IDREF")
            {
                return "string (idref)";
            }
            if (xs == "xs:int")
            {
                return "int";
            }
            if (xs == "xs:ID")
            {
                return "string (id)";
            }
            return "";
        }

        public static string textToXs(string txt)
        {
            if (txt == "bool")
            {
                return "xs:boolean";
            }
            if (txt == "string (date)")
            {
                return "xs:date";
            }
            if (txt == "string (datetime)")
            {
                return "xs:dateTime";
            }
            if (txt == "double")
            {
                return "xs:double";
            }
            if (txt == "int")
            {
                return "xs:long";
            }
            if (txt == "string")
            {
                return "xs:string";
            }
            if (txt == "uri")
            {
                return "xs:anyURI";
            }
            return "";
        }

        /// <summary>
        /// Converts XSD Type to Revit API Spec Type
        /// </summary>
        /// <param name="xs">XSD type</param>
        public static ForgeTypeId xsToRevitType(string xs)
        {
            if (xs == "xs:boolean")
            {
                return SpecTypeId.Boolean.YesNo;
            }
            if (xs == "xs:date")
            {
                return SpecTypeId.String.Text;
            }
            if (xs == "xs:dateTime")
            {
                return SpecTypeId.String.Text;
            }
            if (xs == "xs:double")
            {
                return SpecTypeId.Number;
            }
            if (xs == "xs:int")
            {
                return SpecTypeId.Int.Integer;
            }
            if (xs == "xs:long")
            {
                return SpecTypeId.Int.Integer;
            }
            if (xs == "xs:string")
            {
                return SpecTypeId.String.Text;
            }
            if (xs == "xs:anyURI")
            {
                return SpecTypeId.String.Url;
            }
            return SpecTypeId.String.Text;
        }

        public static double toFeet(double value, string unit)
        {
            switch (unit)
            {
                case "mm":
                    return value * 0.00328084;
                case "dm":
                    return value * 0.328084;
                case "cm":
                    return value * 0.0328084;
                case "m":
                    return value * 3.28084;
                case "km":
                    return value * 3280.84;
                case "ft":
                    return value;
                case "yd":
                    return value * 3;
                case "in":
                    return value * 0.0833333;
                case "mi":
                    return value * 5280;
                default:
                    return value;
            }
        }

        public static bool almostEqual(double a, double b)
        {
            return Math.Abs(a - b) < 1E-10;
        }

        public static void openWithDefaultApplication(string source)
        {
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = source,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
        }

        public static void showHomepage()
        {
            openWithDefaultApplication(@"https://velvonia.com/");
        }

        public static bool getElementLocation(out XYZ p, Element e)
        {
            p = XYZ.Zero;
            bool validLocation = false;
            Location loc = e.Location;
            if (loc != null)
            {
                if (loc is LocationPoint lp)
                {
                    p = lp.Point;
                    validLocation = true;
                }
                else if (loc is LocationCurve lc)
                {
                    p = lc.Curve.GetEndPoint(0);
                    validLocation = true;
                }
                else
                {
                    return false;
                }
            }
            return validLocation;
        }

        public static long getValue(this ElementId id)
        {
#if Revit2022 || Revit2023 || Revit2024
            return id.IntegerValue;
#else
            return id.Value;
#endif
        }

        public static void messageBoxInfo(string msg, string cap = "Output::box")
        {
            MessageBox.Show(msg, cap, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    public enum DataType
    {
        Bool = 0,
        Double,
        Int,
        String,
        URI
    };

}
