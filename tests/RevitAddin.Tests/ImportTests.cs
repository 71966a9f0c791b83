/*
 * Tests the CPIXML geometry import against documents opened by Model.open. Each test writes a
 * CPIXML file with cpixml, runs it through import the way the import dialog does, then reads the
 * created DirectShapes back with shapes. It checks their names, shape kinds, materials and
 * parameters, and the summary text that Dialogs.output captures while the import runs.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DesiteRevitPlugin;
using RevitGeometryImport;
using Xunit;

namespace RevitAddin.Tests
{
    public class ImportTests
    {
        const string Square = "<p x='0' y='0' z='0'/><p x='1' y='0' z='0'/><p x='1' y='1' z='0'/><p x='0' y='1' z='0'/>";
        const string Triangles = "<t p1='0' p2='1' p3='2'/><t p1='0' p2='2' p3='3'/>";

        /// <summary>
        /// Puts an IDMapping before the materials and the given objects and data, inside a cpixml
        /// root. The mapping maps keys 1, 2, 3 and 10 to cp- IDs. The default material 10 is Brick
        /// with diffuse 200 80 40, shininess 0.5 and transparency 0.25. Each call overwrites
        /// import.cpixml in the folder.
        /// </summary>
        static string cpixml(string folder, string objects, string data, string materials = "<material ID='10' name='Brick'><diff r='200' g='80' b='40'/><shin v='0.5'/><trans v='0.25'/></material>")
        {
            string path = Path.Combine(folder, "import.cpixml");
            File.WriteAllText(path, "<cpixml><IDMapping><ID k='1' v='cp-1'/><ID k='2' v='cp-2'/><ID k='3' v='cp-3'/><ID k='10' v='cp-mat'/></IDMapping>" +
                materials + objects + data + "</cpixml>");
            return path;
        }

        /// <summary>
        /// Imports the file into the active document as the import dialog does; returns the summary.
        /// </summary>
        static string import(UIApplication uiApp, string file, bool properties = true, bool replace = false)
        {
            Document document = uiApp.ActiveUIDocument.Document;
            // The log is closed in the finally block, so it is released even when the import
            // throws or is refused.
            LogWriter log = new LogWriter(document.PathName, file, "test", "CPIXML Geometry Import", true);
            try
            {
                // properties and replace pass straight through to the import, and the returned
                // summary is the text Dialogs.output collects during the call.
                return Dialogs.output(() => ImportCPIXML.importCpixmlFile(file, document, true, properties, replace, log, new ImportDialog(uiApp)));
            }
            finally
            {
                log.close();
            }
        }

        /// <summary>
        /// Lists every DirectShape in the active document; the tests rely on creation order, for
        /// example created[0] being Box A.
        /// </summary>
        static DirectShape[] shapes(UIApplication uiApp) =>
            new FilteredElementCollector(uiApp.ActiveUIDocument.Document).OfClass(typeof(DirectShape)).Cast<DirectShape>().ToArray();

        [Fact]
        public void ImportCreatesNamedShapesWithTheirMaterialAndProperties()
        {
            string folder = Model.folder();
            var uiApp = Model.open(folder, "<model/>");
            string file = cpixml(folder, "<object3D ID='1' matID='10' name='Box A'/><object3D ID='2' matID='10' name='Box B'/>",
                "<data3D refID='1'>" + Square + Triangles + "</data3D><data3D refID='2'>" + Square + "<solid><face shape='Planar'>" + Triangles + "</face></solid></data3D>" +
                "<property refID='1' name='Volume' datatype='xs:double'>1.5</property>");

            string summary = import(uiApp, file);

            var created = shapes(uiApp);
            Material brick = (Material)uiApp.ActiveUIDocument.Document.GetElement(created[0].GetMaterialIds(false).Single());
            Assert.Equal(new[] { "Box A", "Box B" }, created.Select(s => s.Name));
            // A square of two triangles is not closed, so both objects are expected as open
            // shells, Box B included although its triangles sit inside a solid face.
            Assert.Equal(new[] { "open shell", "open shell" }, created.Select(s => s.shape.Single().kind));
            Assert.Equal(brick.Id, created[1].GetMaterialIds(false).Single());
            // All material fields are checked as one string: shininess 0.5 is expected as 64 and
            // transparency 0.25 as 25, and cpID carries the mapped value of key 10.
            Assert.Equal("Brick|200 80 40|64|25|cp-mat", brick.Name + "|" + brick.Color.Red + " " + brick.Color.Green + " " + brick.Color.Blue + "|" +
                brick.Shininess + "|" + brick.Transparency + "|" + brick.LookupParameter("cpID").AsString());
            Assert.Equal(new[] { "cp-1", "cp-2" }, created.Select(s => s.LookupParameter("cpID").AsString()));
            // Only Box A has the Volume property, and it is written as a double parameter.
            Assert.Equal(1.5, created[0].LookupParameter("Volume").AsDouble());
            Assert.Contains("2 Objects created as BRep.", summary);
            Assert.Contains("1 Materials created.", summary);
        }
    
        [Fact]
        public void DegenerateTriangleFallsBackToAMesh()
        {
            string folder = Model.folder();
            var uiApp = Model.open(folder, "<model/>");
            string file = cpixml(folder, "<object3D ID='1' matID='10' name='Box A'/>",
                "<data3D refID='1'>" + Square + Triangles + "<t p1='0' p2='1' p3='1'/></data3D>");

            string summary = import(uiApp, file);

            Assert.Equal("mesh", shapes(uiApp).Single().shape.Single().kind);
            Assert.Equal(2, shapes(uiApp).Single().shape.Single().faceCount);
            Assert.Contains("1 Objects created as simple Tesselated Mesh", summary);
        }

        [Fact]
        public void SkippedObjectsAreCountedAndAFileWithoutIdMappingIsRefused()
        {
            string folder = Model.folder();
            var uiApp = Model.open(folder, "<model/>");
            // Four objects produce no shape: object 3 has points but no triangles, and the other
            // three are split between the missing-data3D count and the unresolvable-errors count,
            // giving 1 + 1 + 2.
            string file = cpixml(folder, "<object3D ID='1' matID='10'/><object3D ID='2' matID='10' name='No data'/><object3D ID='3' matID='10' name='No triangles'/>" +
                "<object3D ID='10' matID='10' name='Two solids'/>",
                "<data3D refID='3'>" + Square + "</data3D><data3D refID='10'>" + Square + "<solid>" + Triangles + "</solid><solid>" + Triangles + "</solid></data3D>");

            string summary = import(uiApp, file);

            Assert.Empty(shapes(uiApp));
            Assert.Contains("1 Objects skipped because no matching <data3D> section was found.", summary);
            Assert.Contains("1 Objects skipped because no triangles were found.", summary);
            Assert.Contains("2 Objects skipped because of unresolvable errors.", summary);

            // A file with object3D but no IDMapping is refused with a message box, whose text
            // closeMessageBox returns.
            string noMapping = Path.Combine(folder, "other.cpixml");
            File.WriteAllText(noMapping, "<cpixml><object3D ID='1' matID='10' name='A'/></cpixml>");
            string box = Dialogs.closeMessageBox(() => import(uiApp, noMapping));
            Assert.Contains("No <IDMapping> tag found", box);
        }

        [Fact]
        public void ReimportReplacesObjectsAndReusesMaterialsByCpId()
        {
            string folder = Model.folder();
            // The model already holds a material named brick in lower case, so the import is
            // expected to name its Brick material Brick_1.
            var uiApp = Model.open(folder, "<model><material id='5' name='brick'/></model>");
            string file = cpixml(folder, "<object3D ID='1' matID='10' name='Box A'/><object3D ID='2' matID='10' name='Box B'/>",
                "<data3D refID='1'>" + Square + Triangles + "</data3D><data3D refID='2'>" + Square + Triangles + "</data3D>");

            import(uiApp, file);
            // With replace, the second import finds the material by its cpID and creates none, and
            // its two shapes take the place of the first two rather than adding two more.
            string summary = import(uiApp, file, replace: true);

            var materials = new FilteredElementCollector(uiApp.ActiveUIDocument.Document).OfClass(typeof(Material)).Select(m => m.Name);
            Assert.Equal(new[] { "brick", "Brick_1" }, materials);
            Assert.Equal(2, shapes(uiApp).Length);
            Assert.DoesNotContain("Materials created", summary);

            // A material the user duplicated in the model carries the same cpID.
            var copied = Model.open(Model.folder(), "<model><material id='6' name='Brick'><parameter name='cpID' spec='Text' value='cp-mat'/></material>" +
                "<material id='7' name='Brick copy'><parameter name='cpID' spec='Text' value='cp-mat'/></material></model>");
            import(copied, file);
            // Two materials share cp-mat; the shape is expected to use the first one, id 6.
            Assert.Equal(new ElementId(6), shapes(copied)[0].GetMaterialIds(false).Single());
        }

        [Fact]
        public void WithoutPropertiesOnlyTheCpIdIsWritten()
        {
            string folder = Model.folder();
            var uiApp = Model.open(folder, "<model/>");
            string file = cpixml(folder, "<object3D ID='1' matID='10' name='Box A'/>",
                "<data3D refID='1'>" + Square + Triangles + "</data3D><property refID='1' name='Volume' datatype='xs:double'>1.5</property>");

            string summary = import(uiApp, file, properties: false);

            // With properties off, cpID is still written but Volume is not created at all.
            Assert.Equal("cp-1", shapes(uiApp).Single().LookupParameter("cpID").AsString());
            Assert.Null(shapes(uiApp).Single().LookupParameter("Volume"));
            Assert.Contains("Properties written (cpID only)", summary);
        }
    }
}
