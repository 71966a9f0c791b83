/*
 * Exports a small tower model, given as XML in Revit's internal units, and checks the written PXML
 * for metric values, group labels and data types. A second test checks single property values
 * under a German culture and with a control character.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using DesiteRevitPlugin;
using RevitDWFExport;
using Xunit;

namespace RevitAddin.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Values are internal units: latitude 0.9162978573 rad is 52.5°, elevation 328.084 ft is
        /// 100 m, eastWest 32.8084 ft is 10 m, angle 1.5707963268 rad is 90°, and Width 1.5 ft is
        /// 0.4572 m, the numbers asserted below.
        /// </summary>
        const string Tower = @"<model title='Tower'>
  <site latitude='0.9162978573' longitude='0.2338741' elevation='328.084'/>
  <location name='Internal' eastWest='32.8084' northSouth='0' elevation='0' angle='1.5707963268'/>
  <view3d id='10' name='{3D}'/>
  <material id='20' name='Concrete'/>
  <element id='100' category='Walls' name='Wall' materials='20'>
    <parameter name='Width' spec='Length' value='1.5' group='group:dimensions'/>
    <parameter name='Structural' spec='YesNo' value='1'/>
    <parameter name='Structural Material' spec='Material' value='20'/>
    <parameter name='Comments' spec='Text' value=''/>
  </element>
</model>";

        /// <summary>
        /// Parses with the invariant culture, so the PXML's decimal dots read the same on any
        /// machine.
        /// </summary>
        static double number(XElement e, string attribute) => double.Parse((string)e.Attribute(attribute), CultureInfo.InvariantCulture);

        [Fact]
        public void ExportWritesTheDwfxAndAMatchingPxml()
        {
            string folder = Model.folder();
            var uiApp = Model.open(folder, Tower);

            ExportButton.export(uiApp, Path.Combine(folder, "tower.dwfx"), true, false);

            Assert.Contains("view: {3D}", File.ReadAllText(Path.Combine(folder, "tower.dwfx")));
            XElement pxml = XDocument.Load(Path.Combine(folder, "tower.pxml")).Root;
            XElement site = pxml.Descendants("siteLocation").Single(), location = pxml.Descendants("projectLocation").Single();
            Assert.Equal(52.5, number(site, "latitude"), 6);
            Assert.Equal(100, number(site, "elevation"), 6);
            Assert.Equal(10, number(location, "x"), 6);
            Assert.Equal(90, number(location, "angle"), 6);
            Element concrete = uiApp.ActiveUIDocument.Document.GetElement(new ElementId(20));
            XElement material = pxml.Descendants("material").Single();
            Assert.Equal("20|Concrete|" + Utility.UniqueID_to_GUID(concrete.UniqueId), material.Attribute("ID").Value + "|" + material.Attribute("name").Value + "|" + material.Attribute("GUID").Value);

            // Builds group|data type|unit|value for the named pType on wall 100. A missing unit
            // attribute or p element gives an empty part, since null concatenates as empty text.
            string type(string name)
            {
                XElement t = pxml.Descendants("pType").First(p => (string)p.Attribute("name") == name);
                string value = (string)pxml.Descendants("p").SingleOrDefault(p => (string)p.Attribute("typeID") == (string)t.Attribute("ID") && (string)p.Attribute("objID") == "100");
                return t.Attribute("group").Value + "|" + t.Attribute("dt").Value + "|" + (string)t.Attribute("unit") + "|" + value;
            }
            // The group is expected as the part of group:dimensions after the colon, and 1.5 ft ×
            // 0.3048 gives 0.4572 m.
            Assert.Equal("dimensions|xs:double|m|0.4572", type("Width"));
            Assert.Equal("Other|xs:boolean||1", type("Structural"));
            Assert.Equal("Other|xs:IDREF||20", type("Structural Material"));
            // Comments has an empty value, so no p element is expected and the value part stays
            // empty.
            Assert.Equal("Other|xs:string||", type("Comments"));
        }

        [Fact]
        public void PropertyValuesGetADecimalDotAndLoseControlCharactersAndEmptyValues()
        {
            var document = Model.open(Model.folder(), Tower).ActiveUIDocument.Document;
            Element wall = document.GetElement(new ElementId(100));
            // de-DE writes decimal commas, so the dot in 0.4572 shows the value is formatted
            // culture-invariantly.
            Dialogs.inCulture("de-DE", () => Assert.Equal("0.4572", ExportPXML.parameterToProperty(wall.LookupParameter("Width"), wall).propertyValue));
            Assert.Null(ExportPXML.parameterToProperty(wall.LookupParameter("Comments"), wall));
            using (var t = new Transaction(document))
            {
                t.Start();
                wall.LookupParameter("Comments").Set("a\u0001b\tc");
                t.Commit();
            }
            Assert.Equal("a###b\tc", ExportPXML.parameterToProperty(wall.LookupParameter("Comments"), wall).propertyValue);
        }
    }
}
