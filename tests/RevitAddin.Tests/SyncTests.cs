/*
 * Holds the shared fixtures of the SyncTests partial class and its base scenario. These are the
 * two-wall Walls model with its UniqueIds IdA and IdB, a SQLite export builder, a reader for
 * parameter text, and synchronize, which drives SyncDialog through Dialogs.show and returns the
 * output text. The base test syncs three values and checks that the config file is written beside
 * the model.
 */
using System.Data.SQLite;
using System.IO;
using Autodesk.Revit.DB;
using RevitSyncProp;
using Xunit;

namespace RevitAddin.Tests
{
    public partial class SyncTests
    {
        const string Walls = @"<model>
  <element id='100' uniqueId='0f3a6c1e-5b2d-4c8e-9f10-2a3b4c5d6e7f-00000064' category='Walls' name='Wall A'>
    <parameter name='Fire Rating' spec='Text'/>
    <parameter name='Load' spec='Number'/>
  </element>
  <element id='101' uniqueId='0f3a6c1e-5b2d-4c8e-9f10-2a3b4c5d6e80-00000065' category='Walls' name='Wall B'>
    <parameter name='Fire Rating' spec='Text'/>
  </element>
</model>";

        /// <summary>
        /// Returns null when the element has no parameter of that name, which several tests assert;
        /// otherwise it returns the value as text.
        /// </summary>
        static string parameter(Document document, long id, string name) =>
            document.GetElement(new ElementId(id)).LookupParameter(name)?.valueText();

        /// <summary>
        /// A SQLite export with the tables the synchronizer reads; values are given as
        /// (object index, type id, value) per property table.
        /// </summary>
        static string sqliteExport(string folder, string[] types, string[] objects, params (string table, int index, int type, object value)[] values)
        {
            // Every call writes export.db in the folder, so each test builds one export per
            // folder.
            string path = Path.Combine(folder, "export.db");
            using (var connection = new SQLiteConnection("Data Source=" + path))
            {
                connection.Open();
                var command = new SQLiteCommand(connection);
                command.CommandText = "CREATE TABLE PropertyTypes (Id INTEGER, Name TEXT, Datatype TEXT); CREATE TABLE ObjID_ObjIndex (ObjID TEXT, ObjIndex INTEGER);";
                foreach (string table in new[] { "Bool:bValue", "Date:dateValue", "DateTime:dtValue", "Double:dValue", "Long:lValue", "String:sValue", "URI:uValue" })
                {
                    // The seven Property tables are appended to the same CommandText and created
                    // by the one ExecuteNonQuery that follows.
                    command.CommandText += "CREATE TABLE Property" + table.Split(':')[0] + " (ObjIndex INTEGER, TypeID INTEGER, " + table.Split(':')[1] + ", Created TEXT, Updated TEXT);";
                }
                command.ExecuteNonQuery();
                // Builds a new command for each statement and binds args as @p0, @p1 and so on, in
                // order.
                void insert(string sql, params object[] args)
                {
                    command = new SQLiteCommand(sql, connection);
                    for (int i = 0; i < args.Length; i++) command.Parameters.AddWithValue("@p" + i, args[i]);
                    command.ExecuteNonQuery();
                }
                // Type ids start at 1 and object indexes at 0, so types[0] is TypeID 1 and
                // objects[0] is ObjIndex 0, matching tuples such as ("String", 0, 1, "F90").
                for (int i = 0; i < types.Length; i++) insert("INSERT INTO PropertyTypes VALUES (@p0, @p1, @p2)", i + 1, types[i].Split('|')[0], types[i].Split('|')[1]);
                for (int i = 0; i < objects.Length; i++) insert("INSERT INTO ObjID_ObjIndex VALUES (@p0, @p1)", objects[i], i);
                foreach (var v in values)
                {
                    // Only String, Double and Long map to their own value columns; any other table
                    // name writes to bValue.
                    string column = v.table == "String" ? "sValue" : v.table == "Double" ? "dValue" : v.table == "Long" ? "lValue" : "bValue";
                    // Created is fixed and Updated is NULL, which the only-newer test relies on.
                    insert("INSERT INTO Property" + v.table + " (ObjIndex, TypeID, " + column + ", Created, Updated) VALUES (@p0, @p1, @p2, '2020-01-01 10:00:00', NULL)", v.index, v.type, v.value);
                }
            }
            return path;
        }

        const string IdA = "0f3a6c1e-5b2d-4c8e-9f10-2a3b4c5d6e7f-00000064";
        const string IdB = "0f3a6c1e-5b2d-4c8e-9f10-2a3b4c5d6e80-00000065";

        /// <summary>
        /// Loads the export in SyncDialog, sets the options and clicks Synchronize.
        /// </summary>
        static string synchronize(Autodesk.Revit.UI.UIApplication uiApp, string export, bool onlyNewer = false, bool create = false) =>
            Dialogs.show(new SyncDialog(uiApp), form =>
            {
                var dialog = (SyncDialog)form;
                // With a null export nothing is loaded, and the dialog uses whatever source it
                // restored from its config.
                if (export != null) dialog.loadFile(export);
                // Both boxes are set on every call, so an option left out means unchecked.
                dialog.checkBoxUpdateOnlyNewer.Checked = onlyNewer;
                dialog.checkBoxCreateParameters.Checked = create;
                Dialogs.click(form, "buttonSynchronize");
            });

        [Fact]
        public void SynchronizeWritesSqliteValuesAndKeepsTheConfig()
        {
            string folder = Model.folder();
            var uiApp = Model.open(folder, Walls);
            string db = sqliteExport(folder, new[] { "Fire Rating|xs:string", "Load|xs:double" },
                new[] { "0f3a6c1e-5b2d-4c8e-9f10-2a3b4c5d6e7f-00000064", "0f3a6c1e-5b2d-4c8e-9f10-2a3b4c5d6e80-00000065" },
                ("String", 0, 1, "F90"), ("Double", 0, 2, 2.5), ("String", 1, 1, "F30"));

            string output = Dialogs.show(new SyncDialog(uiApp), form =>
            {
                ((SyncDialog)form).loadFile(db);
                Dialogs.click(form, "buttonSynchronize");
            });

            Document document = uiApp.ActiveUIDocument.Document;
            Assert.Equal("F90", parameter(document, 100, "Fire Rating"));
            Assert.Equal("2.5", parameter(document, 100, "Load"));
            Assert.Equal("F30", parameter(document, 101, "Fire Rating"));
            // Three values go to Walls A and B, and the config file named after model0.xml is
            // expected in the same folder.
            Assert.Contains("3 parameter value(s) written to 2 element(s)", output);
            Assert.True(File.Exists(Path.Combine(folder, "model0.desiteCfg.xml")));
        }
    }
}
