/*
 * Opens a Revit command's sync dialog, maps display names to Revit parameter spec types in both
 * directions, and reads SQLite query results. The three parts are independent of each other here.
 * SQLiteReader opens its connection on construction and holds it until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Data.SQLite;


namespace RevitSyncProp
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so any model change has to
    /// start its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SyncButton : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // ShowDialog is modal, so Execute returns only after the dialog closes, and it reports
            // success whatever the dialog did.
            new SyncDialog(commandData.Application).ShowDialog();
            return Result.Succeeded;
        }
    }

    internal static class RevitTypes
    {
        private static SortedDictionary<String, ForgeTypeId> _stringToForgeType = new SortedDictionary<string, ForgeTypeId>
        {
            { "Text", SpecTypeId.String.Text },
            { "Integer", SpecTypeId.Int.Integer }, 
            { "Number", SpecTypeId.Number },
            { "Length", SpecTypeId.Length },
            { "Area", SpecTypeId.Area },
            { "Volume", SpecTypeId.Volume },
            { "Angle", SpecTypeId.Angle },
            { "Slope", SpecTypeId.Slope },
            { "Currency", SpecTypeId.Currency },
            { "URL", SpecTypeId.String.Url },
            { "YesNo", SpecTypeId.Boolean.YesNo },
            { "Material", SpecTypeId.Reference.Material }
        };

        public static ForgeTypeId getTypeByName(string typeName)
        {
            if (_stringToForgeType.TryGetValue(typeName, out var type))
                return type;
            // An unknown name, for example "Length2", gives a default-constructed ForgeTypeId
            // instead of throwing.
            return new ForgeTypeId();
        }

        public static string getNameByType(ForgeTypeId type)
        {
            // With no matching value, FirstOrDefault yields a default pair whose Key is null,
            // which becomes an empty string.
            return _stringToForgeType.FirstOrDefault(x => x.Value == type).Key ?? string.Empty;
        }

        /// <summary>
        /// This must stay below _stringToForgeType, because static initializers run in declaration
        /// order. The names are copied once, in the dictionary's sorted key order.
        /// </summary>
        public static List<string> StringList { get; } = new List<string>(_stringToForgeType.Keys);
    }

    public class SQLiteReader : IDisposable
    {
        private SQLiteConnection connection;
        public SQLiteReader(string datasource)
        {
            connection = new SQLiteConnection();
            // The connection opens inside the constructor, so a bad path throws here before any
            // query runs.
            connection.ConnectionString = "Data Source=" + datasource;
            connection.Open();
        }

        public void Dispose()
        {
            connection.Close();
            connection.Dispose();
        }

        public List<Object> sendListQuery(string cmd)
        {
            // only use with single collumn query
            // Both are disposed when the method is left, also when the query throws.
            using var command = new SQLiteCommand(connection);
            command.CommandText = cmd;
            using var reader = command.ExecuteReader();
            List<Object> query = new List<Object>();
            while (reader.Read())
            {
                // Every column of every row is appended to one flat list. For example, two rows of
                // two columns give r1c1, r1c2, r2c1, r2c2, and database NULLs are kept as null
                // entries.
                for (int i = 0; i < reader.FieldCount; i++)
                    if (!reader.IsDBNull(i))
                        query.Add(reader.GetValue(i));
                    else query.Add(null);
            }
            return query;
        }
    }
}
