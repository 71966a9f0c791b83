/*
 * Holds one exported property value tied to an element id and a property type id, and converts a
 * Revit parameter's stored value into text. Double values pass through a unit conversion before
 * formatting, and the resulting text has most control characters replaced. Equality compares all
 * three fields.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DesiteRevitPlugin;

namespace RevitDWFExport
{
    public class Property : IEquatable<Property>
    {
        public Property() {
            this.typeID = 0;
            this.objID = 0;
            this.propertyValue = null;
        }

        public int typeID
        {
            get; set;
        }

        public string propertyValue
        {
            get; set;
        }

        public long objID 
        {
            get; set;
        }


        /// <summary>
        /// Convert Parameter to String
        /// 
        /// As of Revit 2023 Converting the Value can throw an exception
        /// </summary>
        public static String ParameterToString(Parameter parameter)
        {
            String value = "";

            if (parameter == null || parameter.Definition == null) return "";

            // Each storage type is read with its matching accessor. StorageType.None leaves the
            // empty string. A string parameter with no value can yield null, which ExportPXML
            // treats as no property.
            switch (parameter.StorageType)
            {
                case StorageType.Double:
                    // The double is formatted with the current culture, so it may carry a decimal
                    // comma. ExportPXML later swaps that comma for a dot.
                    value = ConvertValue(parameter).ToString();
                    break;
                case StorageType.Integer:
                    value = parameter.AsInteger().ToString();
                    break;
                case StorageType.String:
                    value = parameter.AsString();
                    break;
                case StorageType.ElementId:
                    value = parameter.AsElementId().getValue().ToString();
                    break;
                case StorageType.None:
                    break;
                default:
                    value = parameter.AsString();
                    break;
            }
            // Clear/remove the unicode characters NUL to UNIT SEPARATOR. (Control Characters)
            // Excluding Tab (\x0009)
            // Excluding Line Feed (\x000A)
            // Excluding Carriage Return (\x000D)
            // https://en.wikipedia.org/wiki/List_of_Unicode_characters#Control_codes
            if (value != null) value =System.Text.RegularExpressions.Regex.Replace(value, @"[\u0000-\u0008\u000B\u000C\u000E-\u001F]", "###");

            return value;
        }

        /// <summary>
        /// Convert given Revit Parameter into SI Unit (for lenght Meters, for surface square meters...)
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        private static double ConvertValue(Parameter parameter) 
        {
            var RevitValue = parameter.AsDouble();
            // Convert for some Value
            try
            {
                // Converts the internal value into the parameter's own unit. If reading the unit
                // or converting throws, the internal value is returned unchanged.
                RevitValue = UnitUtils.ConvertFromInternalUnits(RevitValue, parameter.GetUnitTypeId());
            }
            catch (Exception)
            {
                // ignore
            }
            return RevitValue;
        }

        private const double METERS_IN_FEET = 0.3048;

        public bool Equals(Property other)
        {
            if (other == null) return false;
            if (Object.ReferenceEquals(this, other)) return true;
            // Strings compare by content. GetHashCode combines the same three fields, so equal
            // properties hash alike.
            return (typeID == other.typeID) && (objID == other.objID) && (propertyValue == other.propertyValue);
        }

        public override int GetHashCode()
        {
            int hashTypeID = typeID.GetHashCode();
            int hashPropertyNo = objID.GetHashCode();
            int hashPropertyValue = propertyValue.GetHashCode();
            return hashTypeID ^ hashPropertyNo ^ hashPropertyValue;
        }
    }

}
