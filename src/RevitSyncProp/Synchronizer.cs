/*
 * Loads DESITE property type definitions from a SQLite database, an XML export or a JSON export,
 * then writes the value records the user selects into parameters of the active Revit document's
 * elements. loadFile turns the type list into TypeRecords and keeps per-type user settings across
 * reloads through a dictionary keyed by name and datatype. It also keeps the parsed XML or JSON
 * for the later pass. synchronize copies the checked rows and edited Revit names and types back
 * from the DataGridView and gathers every value record into per-object lists. It then hands each
 * element to RevitParamHandler inside one transaction, ungrouped elements first and their groups
 * afterwards. Elements of other open documents only produce log warnings, delayed nested family
 * parameters are written last, and a task dialog summarises the run with a link to the log.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json;

using DesiteRevitPlugin;

using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace RevitSyncProp
{
    // --
    public class Synchronizer
    {
        private List<TypeRecord> _typeRecList;                   // All type records as read from db; includes synchronization info
        private Dictionary<string, TypeRecord> _typeRecDict;     // Access to the type records via key {name}##{datatype}. Processed version of _typeRecList

        /// <summary>
        /// Source of the active document and of the list of all open documents; it also supplies
        /// the version text for the log header.
        /// </summary>
        private UIApplication _uiApp;

        private string _syncFileName;                            // Currently loaded db or xml file
        /// <summary>
        /// Chosen from the extension of the last successfully loaded file; synchronize branches on
        /// it to read the values again from the same kind of source.
        /// </summary>
        private SyncFileType _syncFileType;
        /// <summary>
        /// Created anew on each synchronize call; showCompletionMessageBox reads its log file name,
        /// so it is only set once a run has started.
        /// </summary>
        private DesiteRevitPlugin.LogWriter _logWriter;

        /// <summary>
        /// Parsed XML export kept from loadFile, because synchronize reads the IDMapping and
        /// propertySection nodes from it without reopening the file; null after a database or JSON
        /// load.
        /// </summary>
        private XmlDocument _xmlDocument = null;

        /// <summary>
        /// Deserialised JSON export kept from loadFile; synchronize walks its geometry domain for
        /// the values. Null after a database or XML load.
        /// </summary>
        private DesitePropertyJsonExport _jsonDict = null;

        /// <summary>
        /// Maps a property type id, as text, to its DESITE datatype string; filled only from XML
        /// and JSON files and used to set each value record's datatype. It is empty after a
        /// database load.
        /// </summary>
        private Dictionary<string,string> _typeMapping;

        // ---
        public List<TypeRecord> TypeRecordList
        {
            // Returns the live list rather than a copy, so changes made by callers reach
            // synchronize.
            get { return _typeRecList; }
        }

        public Dictionary<string, TypeRecord> TypeRecordDict
        {
            // Returns the live dictionary; entries added here are also used to restore settings on
            // the next load.
            get { return _typeRecDict; }
        }

        public Synchronizer(UIApplication uiApp)
        {
            _typeRecList = new List<TypeRecord>();
            _typeRecDict = new Dictionary<string, TypeRecord>();
            _typeMapping = new Dictionary<string, string>();
            // _syncFileName stays null until loadFile succeeds for the first time.
            _uiApp = uiApp;
        }

        // --
        public void clear()
        {
            // Empties only the list; _typeRecDict keeps its entries, so a type with the same name
            // and datatype in a later file gets back its earlier flags and Revit name.
            _typeRecList.Clear();
        }

        // --
        public bool loadFile(string filename)
        {
            // A missing file is reported in a dialog and leaves all loaded state untouched.
            if (!File.Exists(filename)){
                TaskDialog.Show("File not found", "File not found [" + filename + "]");
                return false;
            }

            // Prepares a list for reading the values from the database or XML
            string ext = Path.GetExtension(filename);

            // Read into locals and kept only on success, like _syncFileName, so a file that fails
            // to load leaves synchronize working on the last file that loaded. The mapping starts
            // empty so ids from an earlier file cannot resolve datatypes for this one; an XML or
            // JSON file that repeats an id makes Add throw.
            SyncFileType syncFileType;
            Dictionary<string, string> typeMapping = new Dictionary<string, string>();
            XmlDocument xmlDocument = null;
            DesitePropertyJsonExport jsonDict = null;

            // The extension is compared exactly as returned, so the match is case-sensitive: a
            // file ending in '.XML' falls to Unknown and loadFile returns false.
            switch (ext)
            {
                case ".db":
                    syncFileType = SyncFileType.Database;
                    break;
                case ".xml":
                    syncFileType = SyncFileType.Xml;
                    break;
                case ".json":
                    syncFileType = SyncFileType.Json;
                    break;
                default:
                    syncFileType = SyncFileType.Unknown;
                    break;
            }

            // List for the queried values from the file
            List<Object> list = new List<Object>();

            // -- Reads the parameter types from an existing database
            if (syncFileType == SyncFileType.Database)
            {
                // Reads the property types; the reader is disposed when this block is left, on the
                // error path too.
                using SQLiteReader reader = new SQLiteReader(filename);

                // The loop below reads the result as three entries per row, Id, Name and Datatype,
                // in the order of the SELECT.
                try
                {
                    list = reader.sendListQuery("SELECT Id, Name, Datatype FROM PropertyTypes;");
                }
                catch
                {
                    // Any query failure, including a database without a PropertyTypes table,
                    // returns false with no state changed.
                    TaskDialog.Show("DB Error", "Error reading the database file.\nIt may be damaged or it was not created by DESITE BIM.");
                    return false;
                }
            }
            // -- Reads the parameter types from an existing XML
            else if (syncFileType == SyncFileType.Xml)
            {
                // Reads the property types
                XmlReaderSettings settings = new XmlReaderSettings();
                // Closes the file handle when this block is left, so the export is not kept open
                // while the dialog is in use.
                settings.CloseInput = true;
                using XmlReader reader = XmlReader.Create(filename, settings);

                xmlDocument = new XmlDocument();
                xmlDocument.Load(reader);

                // Types are read from repository/propertyTypeSection under the root; if either
                // node is missing, the list stays empty and the load still succeeds, leaving no
                // types to offer.
                XmlNode repositoryNode = xmlDocument.DocumentElement.SelectSingleNode("repository");
                if (repositoryNode != null)
                {
                    XmlNode proptypesNode = repositoryNode.SelectSingleNode("propertyTypeSection");

                    if (proptypesNode != null)
                    {
                        foreach (XmlNode node in proptypesNode.ChildNodes)
                        {
                            // Each child must carry key, name and datatype attributes; they are
                            // appended in the same order as the database columns, so one copy loop
                            // serves every source.
                            string id = node.Attributes["key"].InnerText;
                            string name = node.Attributes["name"].InnerText;
                            string type = node.Attributes["datatype"].InnerText;

                            list.Add(id);
                            list.Add(name);
                            list.Add(type);

                            typeMapping.Add(id, type);
                        }
                    }
                }

            }
            // -- Reads the parameter types
            else if (syncFileType == SyncFileType.Json)
            {
                // -- Reads the parameter types

                using (
                     StreamReader reader =
                        new StreamReader(filename, Encoding.GetEncoding(1252))
                )
                {
                    // The whole file is read as Windows-1252 text before it is parsed.
                    string json = reader.ReadToEnd();

                    try { 
                        // Deserialisation failures are caught and reported, and the previous
                        // file's state remains in place.
                        jsonDict = System.Text.Json.JsonSerializer.Deserialize<DesitePropertyJsonExport>(json);
                    }
                    catch
                    {
                        TaskDialog.Show("JSON Parse Error", "Error reading the JSON file.\nIt may be damaged, too large, or it was not created by DESITE BIM.");
                        return false;
                    }

                    // -- Parametertypes
                    if (jsonDict == null || jsonDict.proptypes == null || jsonDict.proptypes.Count == 0)
                    {
                        // A file without property types is refused, since no rows could be offered
                        // for selection.
                        TaskDialog.Show("JSON Parser", "No Property Types found in the JSON file.");
                        return false;
                    }

                    // Keys of proptypes are the type ids; name and type follow in the same triple
                    // layout as the other sources.
                    foreach (KeyValuePair<string, PropertyType> pair in jsonDict.proptypes)
                    {
                        string id = pair.Key;

                        PropertyType typ = pair.Value;

                        list.Add(id);
                        list.Add(typ.name);
                        list.Add(typ.type);

                        typeMapping.Add(id, typ.type);
                    }
                }
                
            }
            // Unrecognized FileType
            else return false;

            // --

            // For storing the values checksums so we can replace in our list when reading again
            foreach (TypeRecord typeRec in _typeRecList)
            {
                // Refreshes the dictionary with the current records, including settings the user
                // changed since they were added, before the list is emptied; the loop below reuses
                // these objects.
                _typeRecDict[typeRec.getKey()] = typeRec;
            }

            _typeRecList.Clear();

            // Copies the read type records into our list of properties
            for (int i = 0; i < list.Count; i += 3)
            {
                // skip deleted property types
                if (list[i + 2] as string == "deleted")
                    continue;

                // A new record defaults to being synchronised, with a never-synced date and the
                // DESITE name as its Revit name.
                TypeRecord typeRec = new TypeRecord();

                typeRec.typeDesite = list[i + 2] as string;
                // The Revit type is derived from the DESITE datatype string by
                // Utility.xsToRevitType.
                typeRec.typeRevit = Utility.xsToRevitType(list[i + 2] as string);
                // Ids from XML and JSON arrive as text; a non-numeric id makes Convert.ToInt32
                // throw.
                typeRec.typeId = Convert.ToInt32(list[i]);
                typeRec.synchronize = true;
                typeRec.lastSyncDate = DateTime.MinValue;
                typeRec.nameRevit = (typeRec.nameDesite = list[i + 1] as string);

                // Restore the synchronization flags if the xml file didn't change
                string key = typeRec.getKey();

                // Example: a type 'Width' with datatype 'double' has the key 'Width##double'. If
                // an earlier load had that key, the same object is reused with its synchronize
                // flag, Revit name, Revit type and last sync date, and only typeId takes the new
                // file's id. Two types in one file with equal name and datatype share one object,
                // whose typeId ends as the later id.
                if (_typeRecDict.ContainsKey(key))
                {
                    int id = typeRec.typeId; 
                    typeRec = _typeRecDict[key];
                    typeRec.typeId = id;
                }
                else
                {
                    _typeRecDict.Add(key, typeRec);
                }

                _typeRecList.Add(typeRec);
            }

            // Loaded state is replaced only here, after every step above has succeeded.
            _syncFileName = filename;
            _syncFileType = syncFileType;
            _typeMapping = typeMapping;
            _xmlDocument = xmlDocument;
            _jsonDict = jsonDict;

            return true;
        }

        // --
        private static HashSet<string> getElementIDsByDocument(Document doc)
        {
            // Only instance elements are collected, not element types.
            FilteredElementCollector collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            HashSet<string> ids = new HashSet<string>();

            foreach (Element ele in collector)
            {
                // Elements without a category are dropped, as are those whose category name
                // contains 'onstraint', whatever the case of the letter before it.
                if ((ele.Category != null) && (!ele.Category.Name.Contains("onstraint")))
                {
                    // UniqueId strings are returned so the caller can fetch each element again
                    // with Document.GetElement.
                    ids.Add(ele.UniqueId.ToString());
                }
            }
            return ids;
        }

        // --
        public bool synchronize(DataGridView dataGridView, ProgressBar progressBar, bool updateOnlyNewer, bool createParameters)
        {            
            if (_syncFileName == "")
                return false;

            // Collects the warning conditions that RevitParamHandler sets; it is passed by ref
            // through every update call and read by showCompletionMessageBox.
            ErrorFlags errorFlags = new ErrorFlags();

            // --
            // Prepares the log file

            string revitVersionInfo = _uiApp.Application.VersionName + "; " + _uiApp.Application.VersionBuild;
            Document doc = _uiApp.ActiveUIDocument.Document;

            string nameOfOrigin = "Parameter Synchronization";

            // A new log file is started for each run; its name is later shown in the completion
            // dialog and opened from there.
            _logWriter = new LogWriter(doc.PathName, _syncFileName, revitVersionInfo, nameOfOrigin, true);
            _logWriter.WriteLine("Revit file: " + doc.PathName);
            _logWriter.WriteLine("DESITE file: " + _syncFileName);

            // --
            // Determines which parameters the user checked
            // Hashtable: typeId --> typeRecord
            Hashtable paramTypesById = new Hashtable();

            // Copies the user's grid edits back into the records. The grid may be sorted, so its
            // 'ori' column holds each row's index into _typeRecList. The inner loop searches the
            // rows until it finds index i, which relies on every record having such a row.
            for (int i = 0; i < _typeRecList.Count; i++)
            {
                // This loop isn't ideal because the ordering of the grid's elements changes

                // Identify the grid row that shows this typerecord, save the sync best set by the user
                int j = -1;

                do
                {
                    j++;
                } while (Convert.ToInt32(dataGridView.Rows[j].Cells["ori"].Value) != i);

                _typeRecList[i].synchronize = Convert.ToBoolean(dataGridView.Rows[j].Cells["sync"].Value);

                // Save the changed values (Revit parameter name and Revit datatype)
                string name = dataGridView.Rows[j].Cells["parameterNameRevit"].Value as string;
                // The Revit type is looked up by the name shown in the grid cell through
                // RevitTypes.getTypeByName.
                ForgeTypeId type = RevitTypes.getTypeByName(dataGridView.Rows[j].Cells["typeRevit"].Value.ToString());

                // If one of the Revit params was changed, the last-sync-date is cleared so the synchronization will take place
                if (_typeRecList[i].nameRevit != name || _typeRecList[i].typeRevit != type)
                {
                    _typeRecList[i].nameRevit = name;
                    _typeRecList[i].typeRevit = type;
                    // Clearing the date marks the type as never synchronised.
                    _typeRecList[i].lastSyncDate = DateTime.MinValue;
                }

                // Saves the info if the Parameter is to be updated
                if (_typeRecList[i].synchronize)
                {
                    // Selected types are keyed by typeId; Hashtable.Add throws if two selected
                    // records share an id.
                    paramTypesById.Add(_typeRecList[i].typeId, _typeRecList[i]);
                }

                // Save to our dictionary of TypeRecords
                _typeRecDict[_typeRecList[i].getKey()] = _typeRecList[i];
            }

            // Check if any parameters were checked by the user
            if (paramTypesById.Count == 0)
            {
                // With no type selected, the run stops before any value is read or the model is
                // touched.
                TaskDialog.Show("Nothing selected", "No parameters were selected for synchronization.");
                _logWriter.WriteLine("No parameters selected for synchronization");
                return false;
            }

            // --

            RevitParamHandler revitParamHandler = new RevitParamHandler(_uiApp, _logWriter);

            // Hashtable: Key: indexOrder; Value: ParameterRecord 
            Dictionary<string, List<ParameterRecord>> paramRecords = new Dictionary<string, List<ParameterRecord>>();

            // --
            _logWriter.WriteLine("--");
            _logWriter.WriteLine("START SYNCHRONIZATION");
            _logWriter.WriteLine("--");

            // Reads the data from the file
            _logWriter.WriteLine("READ DATA");
            _logWriter.WriteLine("--");

            // Flat list of pairs, object id then object index, that RevitParamHandler uses to
            // match Revit elements to DESITE objects; every source below fills it in that order.
            List<Object> iD_ObjID_ObjIndexList = new List<object>();

            if (_syncFileType == SyncFileType.Database)
            {
                // -- From the sqlite db

                // Disposed when this block is left, also when a query or a conversion throws.
                using SQLiteReader reader = new SQLiteReader(_syncFileName);

                // Read the ID <----> Revit ElementID table
                iD_ObjID_ObjIndexList = reader.sendListQuery(
                        "SELECT ObjID, ObjIndex FROM ObjID_ObjIndex;"
                        );

                // All seven property tables are stacked into one flat list with the same six
                // columns: object index, type id, value, created, updated and a constant datatype
                // code. Date and date-time values are tagged as strings.
                List<Object> paramList = new List<object>();

                paramList.AddRange(reader.sendListQuery(
                        "SELECT ObjIndex,TypeID,bValue,Created,Updated," + (int)DataType.Bool + " FROM PropertyBool ORDER BY TypeID;"
                        ));

                paramList.AddRange(reader.sendListQuery(
                        "SELECT ObjIndex,TypeID,dateValue,Created,Updated," + (int)DataType.String + " FROM PropertyDate ORDER BY TypeID;"
                        ));

                paramList.AddRange(reader.sendListQuery(
                        "SELECT ObjIndex,TypeID,dtValue,Created,Updated," + (int)DataType.String + " FROM PropertyDateTime ORDER BY TypeID;"
                        ));

                paramList.AddRange(reader.sendListQuery(
                        "SELECT ObjIndex,TypeID,dValue,Created,Updated," + (int)DataType.Double + " FROM PropertyDouble ORDER BY TypeID;"
                        ));

                paramList.AddRange(reader.sendListQuery(
                        "SELECT ObjIndex,TypeID,lValue,Created,Updated," + (int)DataType.Int + " FROM PropertyLong ORDER BY TypeID;"
                        ));

                paramList.AddRange(reader.sendListQuery(
                        "SELECT ObjIndex,TypeID,sValue,Created,Updated," + (int)DataType.String + " FROM PropertyString ORDER BY TypeID;"
                        ));

                paramList.AddRange(reader.sendListQuery(
                        "SELECT ObjIndex,TypeID,uValue,Created,Updated," + (int)DataType.URI + " FROM PropertyURI ORDER BY TypeID;"
                        ));

                // Prepare the progress bar
                int numberOfParameterValues = paramList.Count;

                // Maximum counts list entries rather than rows; each processed row advances the
                // bar by the row width in the loop below.
                progressBar.Maximum = numberOfParameterValues;
                progressBar.Value = 0;

                progressBar.Visible = true;

                // Read the param records from the result set
                for (int i = 0; i < paramList.Count; i += (int)SqlReadResult.Count)
                {
                    // A row with a null value produces no record.
                    if (paramList[i + (int)SqlReadResult.Value] == null)
                        continue;

                    ParameterRecord pm = new ParameterRecord();

                    // Value
                    pm.value = paramList[i + (int)SqlReadResult.Value];
                    // Type
                    pm.typeId = Convert.ToInt32(paramList[i + (int)SqlReadResult.TypeID]);
                    // LastUpdate
                    string dateCreated = paramList[i + (int)SqlReadResult.Created].ToString();
                    string dateUpdated = null;

                    if (paramList[i + (int)SqlReadResult.Updated] != null)
                    {
                        dateUpdated = paramList[i + (int)SqlReadResult.Updated].ToString();
                    }

                    // The update date is Updated when it is present and non-empty, otherwise
                    // Created; both are parsed by Convert.ToDateTime using the current culture.
                    if (string.IsNullOrEmpty(dateUpdated))
                    {
                        pm.updated = Convert.ToDateTime(dateCreated);
                    }
                    else
                    {
                        pm.updated = Convert.ToDateTime(dateUpdated);
                    }

                    // Datatype
                    pm.type = (DataType)Convert.ToInt32(paramList[i + (int)SqlReadResult.DType]);

                    // Sorts the parameter record into the list
                    string index_obj = Convert.ToString(paramList[i + (int)SqlReadResult.ObjIndex]);

                    // paramRecords maps each object index, as text, to all of that object's value
                    // records across every type.
                    if (!paramRecords.ContainsKey(index_obj))
                    {
                        paramRecords.Add(index_obj, new List<ParameterRecord>());
                    }

                    paramRecords[index_obj].Add(pm);

                    progressBar.Value += (int)SqlReadResult.Count;
                }

                progressBar.Visible = false;
            }
            // -- From the XML DESITE export
            else if (_syncFileType == SyncFileType.Xml)
            {
                // NOTE: No need to repeat the whole loading process here again
                // could be saved from the beginning.

                // Read the data from the file

                XmlNode repositoryNode = _xmlDocument.DocumentElement.SelectSingleNode("repository");

                // A missing repository node leaves both lists empty, so no element receives
                // values.
                if (repositoryNode != null)
                {

                    // -- Read Date (XML)
                    DateTime timeRead = File.GetLastWriteTime(_syncFileName);

                    // -- Reading OBJ_INDEX linked to RVT ID
                    XmlNode objIndexNode = repositoryNode.SelectSingleNode("IDMapping");

                    // Each IDMapping child pairs k with v; v is added first, so the pair order
                    // matches the database's ObjID, ObjIndex rows.
                    if (objIndexNode != null)
                    {
                        foreach (XmlNode node in objIndexNode.ChildNodes)
                        {
                            string key = node.Attributes["k"].InnerText;
                            string val = node.Attributes["v"].InnerText;

                            iD_ObjID_ObjIndexList.Add(val);
                            iD_ObjID_ObjIndexList.Add(key);
                        }
                    }

                    XmlNode propertyNode = repositoryNode.SelectSingleNode("propertySection");

                    if (propertyNode != null)
                    {
                        // The bar advances one step per property node, including nodes that yield
                        // no record.
                        progressBar.Maximum = propertyNode.ChildNodes.Count;
                        progressBar.Value = 0;

                        progressBar.Visible = true;

                        foreach (XmlNode node in propertyNode.ChildNodes)
                        {
                            string val = node.InnerText;

                            if (val != null)
                            {
                                // Every XML record gets the file's last write time as its update
                                // date, since the export carries no per-value dates.
                                ParameterRecord pm = new ParameterRecord();

                                // Value
                                pm.value = val;
                                // LastUpdate
                                pm.updated = timeRead;

                                // Type
                                string type = node.Attributes["refType"].InnerText;

                                // refType holds the property type id, which must be numeric or
                                // Convert.ToInt32 throws.
                                pm.typeId = Convert.ToInt32(type);

                                // Datatype
                                if (_typeMapping.ContainsKey(type))
                                {
                                    // The datatype comes from the mapping built in loadFile; when
                                    // refType is missing from it, setTypeFromString is not called
                                    // at all.
                                    string dataTypeString = _typeMapping[type];

                                    if (!pm.setTypeFromString(dataTypeString))
                                    {
                                        _logWriter.WriteLine("WARNING unknown data type '" + dataTypeString + "' will be interpreted as STRING");
                                    }
                                }

                                // Sorts the parameter record into the list
                                string index_obj = node.Attributes["refID"].InnerText;

                                // refID plays the role that ObjIndex plays for the database,
                                // grouping the value under its object.
                                if (!paramRecords.ContainsKey(index_obj))
                                {
                                    paramRecords.Add(index_obj, new List<ParameterRecord>());
                                }

                                paramRecords[index_obj].Add(pm);
                            }

                            progressBar.Value++;
                        }

                        progressBar.Visible = false;
                    }
                }
            }
            // -- From the JSON Export
            else if (_syncFileType == SyncFileType.Json)
            {
                // Get time for Updates/Created
                DateTime timeRead = File.GetLastWriteTime(_syncFileName);

                // Values come from domains.geometry, one dictionary per object; an empty list ends
                // the run before any transaction starts.
                if (_jsonDict.domains.geometry.Count == 0)
                {
                    TaskDialog.Show("JSON Parser", "No Properties found in the JSON file.");
                    return false;
                }

                progressBar.Maximum = _jsonDict.domains.geometry.Count;
                progressBar.Value = 0;

                progressBar.Visible = true;

                for (int i = 0; i < _jsonDict.domains.geometry.Count; i++)
                {

                    // Position i in the geometry list is this object's index. It is stored as an
                    // int in the id pairs and as the text i.ToString() in paramRecords.
                    Dictionary<string, object> geom = _jsonDict.domains.geometry[i];

                    // ID/Revit-ID + INDEX mapping: Use "ExternalID" since we include the RevitID here too.
                    if (geom.ContainsKey("ExternalID"))
                    {
                        // ExternalID is preferred over ID as the object identifier paired with
                        // this index.
                        iD_ObjID_ObjIndexList.Add(geom["ExternalID"].ToString());
                    }
                    else
                    {
                        iD_ObjID_ObjIndexList.Add(geom["ID"].ToString());
                    }

                    // Geometry Element Index/List Order
                    iD_ObjID_ObjIndexList.Add(i);

                    // Go through all available parameters of the geometry element
                    foreach (KeyValuePair<string, object> pair in geom)
                    {

                        string paramKey = pair.Key;

                        // Skip base params (ID/RevitID, Name)
                        if (paramKey == "ID" || paramKey == "ExternalID" || paramKey == "Name")
                        {
                            continue;
                        }


                        // Parameter-ID
                        Int32 typeId;

                        // Skip non-int param
                        try
                        {
                            // Only keys that parse as integers are property type ids; any other
                            // key is skipped through the caught exception.
                            typeId = Convert.ToInt32(pair.Key);
                        }
                        catch
                        {
                            continue;
                        }

                        // -----------

                        ParameterRecord pm = new ParameterRecord();

                        // Value, as text like the XML export's: a JsonElement can't be converted to a number
                        pm.value = pair.Value?.ToString();

                        // Type
                        pm.typeId = typeId;

                        // Last Update/Creation
                        pm.updated = timeRead;

                        // Datatype
                        if (_typeMapping.ContainsKey(paramKey))
                        {
                            // As with XML, the datatype is set only when the key is present in the
                            // mapping.
                            string dataTypeString = _typeMapping[paramKey];

                            if (!pm.setTypeFromString(dataTypeString))
                            {
                                _logWriter.WriteLine("WARNING unknown data type '" + dataTypeString + "' will be interpreted as STRING");
                            }
                        }

                        // Sorts the parameter record into the list
                        string index_obj = i.ToString();

                        if (!paramRecords.ContainsKey(index_obj))
                        {
                            paramRecords.Add(index_obj, new List<ParameterRecord>());
                        }

                        paramRecords[index_obj].Add(pm);
                    }

                    // One step per geometry object, however many values it holds.
                    progressBar.Value++;
                }

                progressBar.Visible = false;
            }

            // --
            // Gets all elements from the project (grouped + ungrouped)

            Dictionary<Document, HashSet<String>> docToElementIDs = new Dictionary<Document, HashSet<String>>();
            // Only the active document is written to; other open documents are visited later, for
            // warnings only.
            List<Document> documents = new List<Document>();

            documents.Add(doc);

            foreach (Document document in documents)
            {
                if (!docToElementIDs.ContainsKey(document))
                {
                    docToElementIDs.Add(document, getElementIDsByDocument(document));
                }
            }

            // --
            // Update the ungrouped elements first

            foreach (Document document in docToElementIDs.Keys)
            {

                HashSet<string> ids = docToElementIDs[document];
                // Gathers each group that contains an element reported as grouped, so every group
                // is handled once after all ungrouped elements.
                HashSet<string> groupIDs = new HashSet<string>();

                progressBar.Maximum = ids.Count;
                progressBar.Value = 0;

                progressBar.Visible = true;

                _logWriter.WriteLine("UNGROUPED ELEMENTS");
                _logWriter.WriteLine("--");

                int elementsSinceDoEvents = 0;

                using (Transaction t = new Transaction(document, "DESITE Plugin: Parameter Synchronization"))
                {
                    // One transaction covers both the ungrouped and the grouped pass, and it is
                    // committed only after both finish.
                    t.Start();

                    foreach (string id in ids)
                    {
                        progressBar.Value++;

                        // The element is fetched again by its UniqueId; a null result is logged
                        // and skipped.
                        Element e = document.GetElement(id);

                        if (e == null)
                        {
                            _logWriter.WriteLine("ERROR while iterating over the project's elements: UNKNOWN GUID " + id);
                            continue;
                        }

                        // Filter out some system elements
                        if (e.Category == null)
                            continue;

                        int result = -1;

                        try
                        {
                            // updateElement writes this element's matching values; a Grouped
                            // result adds the element's group to groupIDs for the second pass.
                            result = revitParamHandler.updateElement(
                                    document,
                                    e,
                                    iD_ObjID_ObjIndexList,
                                    paramRecords,
                                    paramTypesById,
                                    updateOnlyNewer,
                                    createParameters,
                                    ref errorFlags
                                    );
                        }
                        catch (Exception ex)
                        {
                            // Any exception aborts the whole run. Returning inside the using block
                            // leaves the transaction uncommitted, and Revit rolls it back when it
                            // is disposed, so no values from this run stay in the model.
                            _logWriter.WriteLine("ERROR processing element '" + e.Name + " (" + e.Id + ")' - " + id + " - ABORTING");
                            _logWriter.WriteLine("CAUGHT EXCEPTION: " + ex.ToString());

                            Utility.messageBoxInfo("An unexpected Error occurred; process aborted. \n" +
                                "Check log for details! \n" +
                                _logWriter.getLogFileName(), "ERROR");

                            return false;
                        }

                        if (result == (int)RevitParamHandler.HandlerResult.Grouped)
                        {
                            // Storing groups separately
                            Group g = document.GetElement(e.GroupId) as Group;

                            if (g != null)
                            {
                                // Maximum counts elements only. Each new group takes one step back
                                // here because the group pass adds one step per group, so the bar
                                // still ends at ids.Count.
                                if (groupIDs.Add(g.UniqueId.ToString()))
                                    progressBar.Value--;
                            }
                        }

                        // Give control back to Windows every n-th modified ELement to improve responsivness of windows
                        elementsSinceDoEvents++;

                        // Example: the counter passes 200 on the 201st element, DoEvents runs and
                        // the count starts again from zero.
                        if (elementsSinceDoEvents > 200)
                        {
                            System.Windows.Forms.Application.DoEvents();
                            elementsSinceDoEvents = 0;
                        }
                    }

                    _logWriter.WriteLine("--");
                    _logWriter.WriteLine("FINISHED UNGROUPED ELEMENTS");
                    _logWriter.WriteLine(revitParamHandler.propParamsWritten + " parameters written to " + revitParamHandler.propElementsAffected + " elements");
                    _logWriter.WriteLine("--");

                    // GROUPED ELEMENTS
                    _logWriter.WriteLine("GROUPED ELEMENTS");
                    _logWriter.WriteLine("--");

                    foreach (string id in groupIDs)
                    {

                        Group element = document.GetElement(id) as Group;

                        if (element == null)
                        {
                            _logWriter.WriteLine("ERROR: Failed to fetch group! - " + id);
                            continue;
                        }

                        // A group is updated as a whole, with the same id pairs, value records,
                        // selected types and options as single elements.
                        revitParamHandler.updateGroup(
                            document,
                            element,
                            iD_ObjID_ObjIndexList,
                            paramRecords,
                            paramTypesById,
                            updateOnlyNewer,
                            createParameters,
                            ref errorFlags
                            );

                        progressBar.Value++;
                    }

                    _logWriter.WriteLine("--");
                    _logWriter.WriteLine("FINISHED GROUPED ELEMENTS");
                    _logWriter.WriteLine("--");

                    t.Commit();
                }
            }

            // Emptied so that the next loops visit only the other open documents.
            docToElementIDs.Clear();

            // --

            // Get the other documents (e.g. referenced / linked) if any.
            List<Document> allDocuments = new List<Document>();

            // Every open document other than the active one, such as a linked model, is only
            // inspected and never written.
            foreach (Document document in _uiApp.Application.Documents)
            {
                if (!document.Equals(doc))
                {
                    allDocuments.Add(document);
                }
            }

            foreach (Document document in allDocuments)
            {
                if (!docToElementIDs.ContainsKey(document))
                {
                    docToElementIDs.Add(document, getElementIDsByDocument(document));
                }
            }

            foreach (Document document in docToElementIDs.Keys)
            {
                HashSet<string> ids = docToElementIDs[document];

                foreach (string id in ids)
                {
                    Element element = document.GetElement(id);

                    if (element == null)
                    {
                        _logWriter.WriteLine("ERROR while iterating over the project's elements: UNKNOWN GUID " + id);
                        continue;
                    }

                    // Filter out some system elements
                    if (element.Category == null)
                        continue;

                    // Check if any params would have been written and if so write warning message.

                    // Gets all IDs of the current element as saved in DESITE, including the parent element if present
                    List<int> objectIndexes = RevitParamHandler.getObjectIndexesByIDmatching(element, iD_ObjID_ObjIndexList);

                    // Only elements that match a DESITE object id in the pairs list can produce
                    // warnings.
                    if (objectIndexes.Count > 0)
                    {
                        // Gets all param records for the specified element (this is the complete param record)
                        List<ParameterRecord> paramRecordsList = RevitParamHandler.getParamRecList(objectIndexes, paramRecords);

                        foreach (ParameterRecord paramRec in paramRecordsList)
                        {
                            // getParamRecList returns the records of every type; those the user
                            // left unselected are not written anywhere, so they get no warning.
                            if (!paramTypesById.ContainsKey(paramRec.typeId)) continue;

                            TypeRecord typeRec = paramTypesById[paramRec.typeId] as TypeRecord;

                            _logWriter.WriteLine("WARNING: parameter '" + typeRec.nameRevit + "', value '" + paramRec.value + "'" +
                                        " can't be written to element '" + element.Name + " (" + element.Id + ")'" +
                                        " because that element is part of linked document '" + document.Title + "'.");

                            // Makes the completion dialog add the linked-document warning.
                            errorFlags.linkedDocument = true;
                        }
                    }
                }
            }

            // --
            // After the ungrouped and grouped elements that could possibly contain nested families where processed,
            // the elements that the delayed tasks were relevant for the ungrouped and grouped elements can be processed now.

            if (revitParamHandler.hasDelayedFamilyInstanceProperties())
            {
                _logWriter.WriteLine("--");
                _logWriter.WriteLine("NESTED FAMILY INSTANCE PARAMETERS");
                _logWriter.WriteLine("--");

                // Runs after the transaction above has been committed.
                revitParamHandler.handleDelayedFamilyInstanceParameters(ref errorFlags);

                _logWriter.WriteLine(revitParamHandler.propAssociatedParamsWritten + " associated parameters written");

                _logWriter.WriteLine("--");
            }

            // --

            _logWriter.WriteLine("--");
            _logWriter.WriteLine("FINISHED SYNCHRONIZATION");
            _logWriter.WriteLine(revitParamHandler.propParamsWritten + " parameters written to " + revitParamHandler.propElementsAffected + " elements");
            _logWriter.WriteLine(revitParamHandler.propAssociatedParamsWritten + " associated parameters written");

            revitParamHandler.Dispose();

            // --

            progressBar.Visible = false;
            progressBar.Value = 0;

            // The dialog is modal, so sync dates are stored only after the user closes it.
            showCompletionMessageBox(revitParamHandler.propParamsWritten, revitParamHandler.propElementsAffected, revitParamHandler.propAssociatedParamsWritten, errorFlags);

            //Stores synchronization date
            DateTime now = DateTime.Now;

            // Every selected type gets the same timestamp; unselected types keep their earlier
            // date.
            foreach (TypeRecord typRec in _typeRecList)
            {
                if (typRec.synchronize)
                {
                    typRec.lastSyncDate = now;
                }
            }

            return true;
        }

        // --
        private void showCompletionMessageBox(int paramsWritten, int elementsAffected, int associatedParamsWritten, ErrorFlags errorFlags)
        {
            TaskDialog td = new TaskDialog("Synchronization complete");

            td.MainInstruction = Convert.ToString(paramsWritten) + " parameter value(s) written to " + Convert.ToString(elementsAffected) + " element(s) in the Revit document.";

            // Warnings are appended in a fixed order, each ending in a blank line; the trim below
            // removes the trailing one.
            string content = "";

            if (associatedParamsWritten > 0)
            {
                content = Convert.ToString(associatedParamsWritten) + " associated parameter(s) written. \n\n";
            }

            if (errorFlags.multipleValues)
            {
                content += "WARNING:\nSome parameters could not be written properly because they belong to child elements that do not exist in the Revit project as separate entities. \n\n";
            }
            if (errorFlags.missingParameter)
            {
                content += "WARNING:\nParameter values have not been written to elements that did not already have that Parameter (option to create new Parameters was not set). \n\n";
            }
            if (errorFlags.group)
            {
                content += "WARNING:\nParameter values have not been written to grouped elements when there was more than one instance of the group. \n\n";
            }
            if (errorFlags.nestedGroup)
            {
                content += "WARNING:\nParameter values have not been written to grouped elements when the group was nested or an array. \n\n";
            }
            if (errorFlags.readOnly)
            {
                content += "WARNING:\nParameter values have not been written to Read-Only elements when no writeable associated parameter could be found. \n\n";
            }

            if (errorFlags.linkedDocument)
            {
                content += "WARNING:\nParameter values have not been written to elements in linked documents. \n\n";
            }

            if (errorFlags.typeCast)
            {
                content += "WARNING:\nThere have been data type conversions. \n\n";
            }

            if (errorFlags.typeCastFail)
            {
                content += "WARNING:\nSome Parameter values have not been written because type conversions failed. \n\n";
            }

            // Trim from the end
            char[] charsToTrim = { '\n', ' ' };
            content = content.TrimEnd(charsToTrim);

            td.MainContent = content;

            char nonBreakingSpaceChar = '\u00A0';

            // For display only: spaces become non-breaking and each backslash gets a space on both
            // sides, so the dialog can wrap the path only at folder separators. The unaltered name
            // is the one that gets opened.
            string logFileNameLink = _logWriter.getLogFileName()
                .Replace(' ', nonBreakingSpaceChar)
                .Replace("\\", " \\ ");

            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "See log for details", logFileNameLink);

            td.CommonButtons = TaskDialogCommonButtons.Close;

            TaskDialogResult tdResult = td.Show();

            if (TaskDialogResult.CommandLink1 == tdResult)
            {
                // Choosing the link opens the log with the system's default application for its
                // file type.
                Utility.openWithDefaultApplication(_logWriter.getLogFileName());
            }
        }
    }
}
