/*
 * Writes the collected export data as an indented pXML document. A header carries the local time,
 * user name and assembly version, followed by three sections in fixed order: project locations,
 * materials and properties. The property section lists every property type first and then every
 * property value, each value pointing to a type by its id and to an element by its id. Coordinates
 * and angles use the invariant culture, and property values are written after control characters
 * are stripped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using DesiteRevitPlugin;

namespace RevitDWFExport
{
    public class WriteXML
    {
        public static void createXmlFile(string filename, Document document, Dictionary<string, PropertyType> propertyTypeDict, List<Property> propertyList, Dictionary<long, Element> materialDict)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // XmlWriter.Create opens the target path directly, replacing any file already there.
            XmlWriter writer = XmlWriter.Create(filename, settings);

            writer.WriteStartDocument();
            writer.WriteStartElement("pXML");
            // Uses the local clock in a year.month.day##hour:minute:second layout.
            writer.WriteAttributeString("written", DateTime.Now.ToString("yyyy.MM.dd##HH:mm:ss"));
            writer.WriteAttributeString("user", Environment.UserName);
            writer.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());

            // A siteLocation element appears only when the document has one, but
            // projectLocationList is always written, even if empty.
            writer.WriteStartElement("projectSection");
            writeXmlLocations(writer, document);
            writer.WriteEndElement();

            writer.WriteStartElement("elementSection");
            writeXmlMaterials(writer, materialDict);
            writer.WriteEndElement();

            writer.WriteStartElement("propertySection");
            writer.WriteStartElement("pTypeList");
            // Types are written in dictionary enumeration order. Each p element links to its pType
            // by ID, not by position.
            foreach (var item in propertyTypeDict)
            {
                writeXmlPropertyType(writer, document, item.Value);
            }
            writer.WriteEndElement();

            writer.WriteStartElement("pList");
            foreach (var item in propertyList)
            {
                writeXmlProperty(writer, document, item);
            }
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();
        }

        private static void writeXmlPropertyType(XmlWriter writer, Document document, PropertyType propertyType)
        {
            writer.WriteStartElement("pType");

            // Control characters other than tab, line feed and carriage return are dropped,
            // because XmlWriter with default settings throws on them.
            string cleanparameterName = Regex.Replace(propertyType.name, "[\\u0000-\\u0008\\u000B\\u000C\\u000E-\\u001F]", "");
            writer.WriteAttributeString("group", propertyType.groupLabel);
            writer.WriteAttributeString("name", cleanparameterName);
            writer.WriteAttributeString("ID", propertyType.id.ToString());
            writer.WriteAttributeString("dt", propertyType.dataType);
            if (propertyType.unitCode != null && propertyType.unitCode.Length > 0)
            {
                writer.WriteAttributeString("unit", propertyType.unitCode);
            }
            writer.WriteEndElement();
        }

        private static void writeXmlProperty(XmlWriter writer, Document document, Property property)
        {
            // Values must be non-null, and an empty value produces no p element.
            if (property.propertyValue.Length == 0)
            {
                return;
            }
            writer.WriteStartElement("p");
            writer.WriteAttributeString("objID", property.objID.ToString());
            writer.WriteAttributeString("typeID", property.typeID.ToString());
            string cleanpropertyValue = Regex.Replace(property.propertyValue, "[\\u0000-\\u0008\\u000B\\u000C\\u000E-\\u001F]", "");
            // WriteValue escapes markup characters such as < and &, so the value needs no further
            // encoding.
            writer.WriteValue(cleanpropertyValue);
            writer.WriteEndElement();
        }

        private static void writeXmlMaterials(XmlWriter writer, Dictionary<long, Element> materialDict)
        {
            writer.WriteStartElement("materialList");
            // Materials follow dictionary order. ID is the element id's text, and GUID is whatever
            // Utility.UniqueID_to_GUID returns for the element's UniqueId.
            foreach (Element material in materialDict.Values)
            {
                writer.WriteStartElement("material");
                writer.WriteAttributeString("ID", material.Id.ToString());
                writer.WriteAttributeString("GUID", Utility.UniqueID_to_GUID(material.UniqueId));


                writer.WriteAttributeString("name", material.Name);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private static void writeXmlLocations(XmlWriter writer, Document document)
        {
            SiteLocation siteLocation = document.SiteLocation;
            if (siteLocation != null)
            {
                // Latitude and longitude are converted from radians to degrees, e.g. 0.5 rad times
                // 180 over pi gives about 28.65 degrees.
                var latitudeValue = siteLocation.Latitude * 180 / Math.PI;
                var longitudeValue = siteLocation.Longitude * 180 / Math.PI;
                var elevationValue = (siteLocation.Elevation / 3.28084);

                writer.WriteStartElement("siteLocation");
                writer.WriteAttributeString("ID", siteLocation.Id.ToString());
                writer.WriteAttributeString("latitude", latitudeValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("longitude", longitudeValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("elevation", elevationValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }


            writer.WriteStartElement("projectLocationList");
            foreach (ProjectLocation pl in document.ProjectLocations)
            {
                // Each location's position is taken at the internal origin. The east-west,
                // north-south and elevation offsets are converted from internal units to meters,
                // and the angle from radians to degrees, e.g. pi/2 gives 90.
                ProjectPosition projectPosition = pl.GetProjectPosition(XYZ.Zero);

                double x_insert_in_meters = UnitUtils.ConvertFromInternalUnits(projectPosition.EastWest, UnitTypeId.Meters);
                double y_insert_in_meters = UnitUtils.ConvertFromInternalUnits(projectPosition.NorthSouth, UnitTypeId.Meters);
                double z_insert_in_meters = UnitUtils.ConvertFromInternalUnits(projectPosition.Elevation, UnitTypeId.Meters);

                var angleValue = projectPosition.Angle * 180 / Math.PI;

                writer.WriteStartElement("projectLocation");
                writer.WriteAttributeString("ID", pl.Id.ToString());
                writer.WriteAttributeString("name", pl.Name);
                writer.WriteAttributeString("x", x_insert_in_meters.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("y", y_insert_in_meters.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("z", z_insert_in_meters.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("angle", angleValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
