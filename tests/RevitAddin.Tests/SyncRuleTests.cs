/*
 * Tests the rules of SyncDialog and Synchronizer as part of the SyncTests partial class, sharing
 * its Walls model, IdA and IdB, sqliteExport and synchronize helpers. Each test opens a model,
 * writes an export (SQLite through sqliteExport, JSON through json, or XML inline), drives the
 * dialog through Dialogs.show and checks parameter values and the output text. Some tests depend
 * on state SyncDialog keeps between openings: the config file written beside the model restores
 * the source and per-property settings when the dialog is shown again.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using RevitSyncProp;
using Xunit;

namespace RevitAddin.Tests
{
    public partial class SyncTests
    {
        /// <summary>
        /// The proptypes object holds the given type entries keyed by type id, and the GEOMETRY
        /// domain holds the given objects, each naming its values by those keys. The file is always
        /// export.json, so a second call in one folder overwrites the first.
        /// </summary>
        static string json(string folder, string types, string geometry)
        {
            string path = Path.Combine(folder, "export.json");
            File.WriteAllText(path, "{\"proptypes\": {" + types + "}, \"domains\": {\"GEOMETRY\": [" + geometry + "]}}");
            return path;
        }

        [Fact]
        public void XmlAndJsonExportsWriteTheirValues()
        {
            string folder = Model.folder();
            // Load is swapped for an Integer Count parameter on Wall A, so the JSON's xs:long type
            // 7 has a target.
            var uiApp = Model.open(folder, Walls.Replace("<parameter name='Load' spec='Number'/>", "<parameter name='Count' spec='Integer'/>"));
            string xml = Path.Combine(folder, "export.prjgeo.xml");
            // Property type 5 is Fire Rating, IDMapping maps object key 0 to Wall A's UniqueId,
            // and the one property writes F60 to that pair.
            File.WriteAllText(xml, "<project><repository><propertyTypeSection><pt key='5' name='Fire Rating' datatype='xs:string'/></propertyTypeSection>" +
                "<IDMapping><m k='0' v='" + IdA + "'/></IDMapping><propertySection><p refType='5' refID='0'>F60</p></propertySection></repository></project>");
            synchronize(uiApp, xml);
            // The first object has ID x and carries Wall B's id only in ExternalID; the second
            // names Wall A directly in ID and gives Count 3.
            synchronize(uiApp, json(folder, "\"7\": {\"name\": \"Count\", \"type\": \"xs:long\"}",
                "{\"ID\": \"x\", \"ExternalID\": \"" + IdB + "\", \"Name\": \"Wall B\", \"7\": 4}, {\"ID\": \"" + IdA + "\", \"7\": 3}"));

            Document document = uiApp.ActiveUIDocument.Document;
            Assert.Equal("F60", parameter(document, 100, "Fire Rating"));
            Assert.Equal("3", parameter(document, 100, "Count"));
            // Wall B gets no Fire Rating because the XML mapped only Wall A, and the later JSON
            // sync leaves Wall A's F60 in place.
            Assert.Null(parameter(document, 101, "Fire Rating"));
        }

        [Fact]
        public void SeveralValuesForOneTypeJoinStringsAndKeepTheLastNumber()
        {
            string folder = Model.folder();
            var uiApp = Model.open(folder, Walls);
            // Object 0 gets two strings for type 1 and two doubles for type 2. The strings are
            // expected joined with " | " in insertion order, and the number keeps the last, 2.5.
            string db = sqliteExport(folder, new[] { "Fire Rating|xs:string", "Load|xs:double" }, new[] { IdA },
                ("String", 0, 1, "F30"), ("String", 0, 1, "F90"), ("Double", 0, 2, 1.5), ("Double", 0, 2, 2.5));

            string output = synchronize(uiApp, db);

            Assert.Equal("F30 | F90", parameter(uiApp.ActiveUIDocument.Document, 100, "Fire Rating"));
            Assert.Equal("2.5", parameter(uiApp.ActiveUIDocument.Document, 100, "Load"));
            Assert.Contains("child elements that do not exist", output);
        }

        [Fact]
        public void OnlyNewerSkipsValuesNotUpdatedSinceTheLastSynchronization()
        {
            string folder = Model.folder();
            var uiApp = Model.open(folder, Walls);
            string db = sqliteExport(folder, new[] { "Fire Rating|xs:string" }, new[] { IdA }, ("String", 0, 1, "F90"));
            // The first sync writes F90 and records a sync time for Fire Rating.
            synchronize(uiApp, db);
            Document document = uiApp.ActiveUIDocument.Document;
            // The value is changed in Revit after that sync.
            using (var t = new Transaction(document))
            {
                t.Start();
                document.GetElement(new ElementId(100)).LookupParameter("Fire Rating").Set("changed in Revit");
                t.Commit();
            }

            // With no export passed, the dialog uses the source restored from its config. The
            // stored value's Created date is fixed in the past and Updated is NULL, so with
            // onlyNewer nothing counts as new and the Revit edit stays. Without onlyNewer, F90 is
            // written again.
            Assert.Contains("0 parameter value(s) written", synchronize(uiApp, null, onlyNewer: true));
            Assert.Equal("changed in Revit", parameter(document, 100, "Fire Rating"));
            Assert.Contains("1 parameter value(s) written", synchronize(uiApp, null, onlyNewer: false));
            Assert.Equal("F90", parameter(document, 100, "Fire Rating"));
        }

        [Fact]
        public void MissingParameterIsSkippedOrCreatedForTheCategory()
        {
            string folder = Model.folder();
            var uiApp = Model.open(folder, Walls);
            // Acoustic Rating exists on neither wall, so it is either skipped or created.
            string db = sqliteExport(folder, new[] { "Acoustic Rating|xs:string" }, new[] { IdA }, ("String", 0, 1, "R45"));
            Document document = uiApp.ActiveUIDocument.Document;

            Assert.Contains("did not already have that Parameter", synchronize(uiApp, db, create: false));
            Assert.Null(parameter(document, 100, "Acoustic Rating"));

            Assert.Contains("1 parameter value(s) written", synchronize(uiApp, db, create: true));
            Assert.Equal("R45", parameter(document, 100, "Acoustic Rating"));
            // The parameter is created per category, so Wall B, which has no value in the export,
            // is expected to get it as well.
            Assert.NotNull(document.GetElement(new ElementId(101)).LookupParameter("Acoustic Rating"));
        }

        [Fact]
        public void GroupOfOneInstanceIsRebuiltAndGroupOfSeveralIsSkipped()
        {
            string folder = Model.folder();
            // Wall A is the only member of the single Core group instance. Wall B is in one of two
            // instances of Twin, with element 102 in the other.
            var uiApp = Model.open(folder, @"<model>
  <element id='100' uniqueId='" + IdA + @"' category='Walls' name='Core wall'><parameter name='Fire Rating' spec='Text'/></element>
  <element id='101' uniqueId='" + IdB + @"' category='Walls' name='Twin wall'><parameter name='Fire Rating' spec='Text'/></element>
  <element id='102' category='Walls' name='Twin wall'><parameter name='Fire Rating' spec='Text'/></element>
  <group id='110' type='Core' members='100'/>
  <group id='111' type='Twin' members='101'/>
  <group id='112' type='Twin' members='102'/>
</model>");
            string db = sqliteExport(folder, new[] { "Fire Rating|xs:string" }, new[] { IdA, IdB }, ("String", 0, 1, "F90"), ("String", 1, 1, "F30"));

            string output = synchronize(uiApp, db);

            Document document = uiApp.ActiveUIDocument.Document;
            Element core = document.GetElement(new ElementId(100));
            Assert.Equal("F90", core.LookupParameter("Fire Rating").AsString());
            // After writing, Wall A is expected back in a group of type Core, and only one
            // GroupType named Core may exist, so the rebuild must reuse the type.
            Group rebuilt = (Group)document.GetElement(core.GroupId);
            Assert.Equal("Core", rebuilt.GroupType.Name);
            Assert.Single(new FilteredElementCollector(document).OfClass(typeof(GroupType)), t => t.Name == "Core");
            // Wall B is left unwritten because its group type has more than one instance.
            Assert.Null(parameter(document, 101, "Fire Rating"));
            Assert.Contains("more than one instance of the group", output);
        }

        [Fact]
        public void ValuesAreConvertedToTheRevitType()
        {
            string folder = Model.folder();
            var uiApp = Model.open(folder, @"<model><element id='100' uniqueId='" + IdA + @"' category='Walls'>
  <parameter name='Load' spec='Number'/><parameter name='Width' spec='Length'/><parameter name='Structural' spec='YesNo'/><parameter name='Count' spec='Integer'/>
  <parameter name='Finish' spec='Material'/></element><material id='20' name='Oak'/></model>");
            // Every value is a string or double in the export, and the Revit type chosen in the
            // grid decides the conversion.
            string db = sqliteExport(folder, new[] { "Load|xs:string", "Width|xs:double", "Structural|xs:string", "Count|xs:string", "Finish|xs:string" }, new[] { IdA },
                ("String", 0, 1, "2,5"), ("Double", 0, 2, 2.0), ("String", 0, 3, "true"), ("String", 0, 4, "many"), ("String", 0, 5, "Oak"));
            string output = Dialogs.show(new SyncDialog(uiApp), form =>
            {
                ((SyncDialog)form).loadFile(db);
                // Each entry is name:RevitType, and the type goes into that row's typeRevit cell
                // before synchronizing.
                foreach (string type in new[] { "Load:Number", "Width:Length", "Structural:YesNo", "Count:Integer", "Finish:Material" })
                {
                    row(form, type.Split(':')[0]).Cells["typeRevit"].Value = type.Split(':')[1];
                }
                Dialogs.click(form, "buttonSynchronize");
            });

            Document document = uiApp.ActiveUIDocument.Document;
            // The string "2,5" with a decimal comma is expected as 2.5.
            Assert.Equal(2.5, document.GetElement(new ElementId(100)).LookupParameter("Load").AsDouble(), 9);
            // Width 2.0 for a Length parameter is expected times 3.2808399, the metres-to-feet
            // factor.
            Assert.Equal(2.0 * 3.2808399, document.GetElement(new ElementId(100)).LookupParameter("Width").AsDouble(), 9);
            // The string true becomes 1 for YesNo.
            Assert.Equal(1, document.GetElement(new ElementId(100)).LookupParameter("Structural").AsInteger());
            // The string many cannot become an integer, so Count stays 0 and the output reports a
            // failed conversion.
            Assert.Equal(0, document.GetElement(new ElementId(100)).LookupParameter("Count").AsInteger());
            // The string Oak resolves by name to material element 20.
            Assert.Equal(new ElementId(20), document.GetElement(new ElementId(100)).LookupParameter("Finish").AsElementId());
            Assert.Contains("type conversions failed", output);
        }
    }
}

namespace RevitAddin.Tests
{
    public partial class SyncTests
    {
        /// <summary>
        /// Finds the single DataGridView on the form, then the one row whose propertyName cell
        /// equals the given name; Single throws when there is no such grid or row, or more than
        /// one.
        /// </summary>
        static System.Windows.Forms.DataGridViewRow row(System.Windows.Forms.Form form, string propertyName) =>
            form.Controls.OfType<System.Windows.Forms.DataGridView>().Single().Rows.Cast<System.Windows.Forms.DataGridViewRow>()
                .Single(r => (string)r.Cells["propertyName"].Value == propertyName);

        [Fact]
        public void ConfigIsRestoredOnOpeningAndAForeignConfigKeepsTheSourceAndResetsDates()
        {
            string folder = Model.folder();
            var uiApp = Model.open(folder, Walls);
            string db = sqliteExport(folder, new[] { "Fire Rating|xs:string", "Load|xs:double" }, new[] { IdA }, ("String", 0, 1, "F90"), ("Double", 0, 2, 1.0));
            // The first session runs under ko-KR, so the sync date is written with Korean date
            // formatting, and the second session reads it under en-US.
            Dialogs.inCulture("ko-KR", () => Dialogs.show(new SyncDialog(uiApp), form =>
            {
                ((SyncDialog)form).loadFile(db);
                ((SyncDialog)form).checkBoxUpdateOnlyNewer.Checked = true;
                // Load is unchecked, so only Fire Rating is synchronized and Load's lastSync stays
                // empty.
                row(form, "Load").Cells["sync"].Value = false;
                row(form, "Fire Rating").Cells["parameterNameRevit"].Value = "Fire Resistance";
                Dialogs.click(form, "buttonSynchronize");
            }));

            // Read back on a machine with another date format.
            string restored = null;
            Dialogs.inCulture("en-US", () => Dialogs.show(new SyncDialog(uiApp), form =>
            {
                var dialog = (SyncDialog)form;
                restored = dialog.openFileDialogSource.FileName + "|" + dialog.openFileDialogSource.FilterIndex + "|" + dialog.checkBoxUpdateOnlyNewer.Checked + "|" +
                    row(form, "Load").Cells["sync"].Value + "|" + row(form, "Fire Rating").Cells["parameterNameRevit"].Value + "|" +
                    (DateTime.Parse((string)row(form, "Fire Rating").Cells["lastSync"].Value).Date == DateTime.Today) + "|" + (row(form, "Load").Cells["lastSync"].Value as string);
            }));
            // The expected string holds, in order: the SQLite file as source with filter index 3,
            // only-newer checked, Load unchecked, the Fire Resistance mapping, a Fire Rating sync
            // date of today, and an empty Load date. The as string cast turns a null cell into
            // nothing in the joined text.
            Assert.Equal(db + "|3|True|False|Fire Resistance|True|", restored);

            // A second model with an export holding only Fire Rating imports the first folder's
            // config file.
            string otherFolder = Model.folder();
            var otherApp = Model.open(otherFolder, Walls);
            string otherDb = sqliteExport(otherFolder, new[] { "Fire Rating|xs:string" }, new[] { IdA });
            string imported = null, box = null;
            Dialogs.show(new SyncDialog(otherApp), form =>
            {
                var dialog = (SyncDialog)form;
                dialog.loadFile(otherDb);
                box = Dialogs.closeMessageBox(() => dialog.importConfig(Path.Combine(folder, "model0.desiteCfg.xml")));
                imported = dialog.openFileDialogSource.FileName + "|" + row(form, "Fire Rating").Cells["parameterNameRevit"].Value + "|" + row(form, "Fire Rating").Cells["lastSync"].Value;
            });
            // The loaded otherDb stays the source, the mapping is taken over and the lastSync date
            // is cleared.
            Assert.Equal(otherDb + "|Fire Resistance|", imported);
            // The imported config held sets for Fire Rating and Load, and only Fire Rating exists
            // in otherDb.
            Assert.Contains("2 Parameter config sets imported, 1 matching the current DB.", box);
        }

        [Fact]
        public void DeletedTypesAreLeftOutAndAnUnknownExtensionIsRefusedKeepingTheLoadedFile()
        {
            string folder = Model.folder();
            var uiApp = Model.open(folder, Walls);
            var synchronizer = new Synchronizer(uiApp);
            string text = Path.Combine(folder, "export.txt");
            File.WriteAllText(text, "");
            // Type 1 has type deleted and is expected left out of TypeRecordList; type 2 writes
            // F60 to Wall A.
            string export = json(folder, "\"1\": {\"name\": \"Old\", \"type\": \"deleted\"}, \"2\": {\"name\": \"Fire Rating\", \"type\": \"xs:string\"}",
                "{\"ID\": \"" + IdA + "\", \"2\": \"F60\"}");

            // A .txt file is refused, while the JSON export loads.
            Assert.False(synchronizer.loadFile(text));
            Assert.True(synchronizer.loadFile(export));
            Assert.Equal(new[] { "Fire Rating" }, synchronizer.TypeRecordList.Select(t => t.nameDesite));

            // In the dialog the failed second load keeps the JSON export loaded, so synchronizing
            // still writes F60.
            Dialogs.show(new SyncDialog(uiApp), form =>
            {
                ((SyncDialog)form).loadFile(export);
                ((SyncDialog)form).loadFile(text);
                Dialogs.click(form, "buttonSynchronize");
            });
            Assert.Equal("F60", parameter(uiApp.ActiveUIDocument.Document, 100, "Fire Rating"));
        }

        [Fact]
        public void ReadOnlyNestedParameterIsWrittenThroughItsFamilyAndLinkedElementsAreOnlyReported()
        {
            string folder = Model.folder();
            string nested = "7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e60-0000012d";
            // Two documents are open: the window model is active, and the second one holds the
            // only element with IdA.
            var uiApp = Model.open(folder, Model.Windows, "<model><element id='5' uniqueId='" + IdA + "' category='Walls'/></model>");
            // Frame Width is read-only on the nested frame 301, yet it is expected to reach 0.3
            // through the family parameter it is associated with. Mark is unchecked in the grid.
            string db = sqliteExport(folder, new[] { "Frame Width|xs:double", "Mark|xs:string" }, new[] { nested, IdA },
                ("Double", 0, 1, 0.3), ("Double", 1, 1, 0.3), ("String", 1, 2, "left out"));

            string output = Dialogs.show(new SyncDialog(uiApp), form =>
            {
                ((SyncDialog)form).loadFile(db);
                row(form, "Mark").Cells["sync"].Value = false;
                Dialogs.click(form, "buttonSynchronize");
            });

            Document document = uiApp.ActiveUIDocument.Document;
            Assert.Equal(0.3, document.GetElement(new ElementId(301)).LookupParameter("Frame Width").AsDouble(), 9);
            Assert.Contains("1 associated parameter(s) written", output);
            // The IdA element in the second document gets no value, and the output only reports
            // it.
            Assert.Contains("not been written to elements in linked documents", output);
        }

        [Fact]
        public void NestedParameterDrivenByATypeParameterIsReportedAndLeft()
        {
            string folder = Model.folder();
            // Removing the Window instance's own Frame Width leaves no writable associated
            // parameter, so the frame keeps 0.2 and the output reports it.
            var uiApp = Model.open(folder, Model.Windows.Replace("<parameter name='Frame Width' spec='Number' value='0.2'/>", ""));
            string db = sqliteExport(folder, new[] { "Frame Width|xs:double" }, new[] { "7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e60-0000012d" }, ("Double", 0, 1, 0.3));

            string output = synchronize(uiApp, db);

            Assert.Equal(0.2, uiApp.ActiveUIDocument.Document.GetElement(new ElementId(301)).LookupParameter("Frame Width").AsDouble(), 9);
            Assert.Contains("no writeable associated parameter could be found", output);
        }
    }
}
