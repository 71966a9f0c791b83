using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace RevitSyncProp
{
    /// <summary>
    /// Loading and saving xml config lists and values from disk
    /// </summary>
    public class Config
    {
        // Returns the neccessary configuration file path to a given Revit file path
        public static string fnFromRevitFn(string revitFn)
        {
            // An empty path yields an empty config name, which File.Exists in checkAndRead treats
            // as absent.
            if (revitFn.Length == 0) return "";
            // A path without any dot also yields no config name rather than a name built from the
            // whole path.
            if (revitFn.LastIndexOf('.') < 0) return "";
            // Only the last extension is replaced, so "a.b.rvt" becomes "a.b.desiteCfg.xml".
            return revitFn.Remove(revitFn.LastIndexOf('.')) + ".desiteCfg.xml";
        }

        // Write config to file
        public static void write(string configFn, string  desiteDB, Dictionary<string, TypeRecord> typeRecDict, bool syncOnlyNewer, bool createParameters)
        {
            // Create the config XML
            XmlWriterSettings settings = new()
            {
                Indent = true,
                IndentChars = "  "
            };

            // The writer creates or overwrites the file; an exception before Close leaves it partly
            // written, and the using declaration still closes it.
            using XmlWriter xmlWriter = XmlWriter.Create(configFn, settings);
            {
                xmlWriter.WriteStartDocument();
                // The timestamp uses the current culture, so the comment text differs between
                // machines.
                xmlWriter.WriteComment("This file was created by DESITE SyncProp plugin for Revit, " + System.DateTime.Now.ToString());
                xmlWriter.WriteStartElement("desiteCfg");
                xmlWriter.WriteElementString("desiteDB", desiteDB);
                xmlWriter.WriteElementString("syncOnlyNewer", (syncOnlyNewer) ? "1" : "0");
                xmlWriter.WriteElementString("createParameters", (createParameters) ? "1" : "0");

                xmlWriter.WriteStartElement("Parameters");
                {
                    // Each mapping is written in dictionary order; checkAndRead keys them again,
                    // so order carries no meaning.
                    foreach (TypeRecord typeRec in typeRecDict.Values)
                    {
                        xmlWriter.WriteStartElement("Parameter");
                        xmlWriter.WriteAttributeString("datatype", typeRec.typeDesite);
                        xmlWriter.WriteAttributeString("asRevitParam", typeRec.nameRevit);
                        xmlWriter.WriteAttributeString("asRevitParamType", RevitTypes.getNameByType(typeRec.typeRevit));
                        // The flag is stored as "1" or "0", which XmlConvert.ToBoolean reads back
                        // on load.
                        xmlWriter.WriteAttributeString("synchronize", Convert.ToInt32(typeRec.synchronize).ToString());
                        // The date is written in the round-trip form, which reads back the same
                        // under any culture.
                        xmlWriter.WriteAttributeString("lastSynchronized", typeRec.lastSyncDate.ToString("o", CultureInfo.InvariantCulture));
                        // The Desite name goes in the element text, where checkAndRead reads it
                        // after the attributes.
                        xmlWriter.WriteValue(typeRec.nameDesite);
                        xmlWriter.WriteEndElement();
                    }
                }
                xmlWriter.WriteEndElement();   // End Parameters

                xmlWriter.WriteEndElement();   // End desiteCfg
                xmlWriter.WriteEndDocument();
            }
            xmlWriter.Flush();
            xmlWriter.Close();
        }

        // Check if config exists. If yes, load it from file
        public static bool checkAndRead(string configFn, SyncDialog dl, Synchronizer synchronizer, bool foreignConfig = false)
        {
            if (!File.Exists(configFn)) return false;

            // Returns false only for a missing file; an existing file always returns true, even if
            // it holds no values.
            // Closed below once read, and by the using declaration when a conversion throws.
            using XmlReader xmlReader = XmlReader.Create(configFn);

            // Read and check config XML
            int foundValues = 0;
            int countMatches = 0;

            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {

                    if (xmlReader.Name == "desiteDB") {
                        // Steps onto the text node so Value holds the element content; an empty
                        // element leaves Value empty.
                        xmlReader.Read();
                        // An imported config from another model keeps the current source file and
                        // loads only the mappings.
                        if (!foreignConfig) {
                            dl.loadFile(xmlReader.Value);
                            dl.openFileDialogSource.FileName = xmlReader.Value;

                            // FilterIndex is 1-based, so 2 and 3 select the second and third
                            // filters of the open dialog.
                            if (dl.openFileDialogSource.FileName.ToLower().EndsWith(".prjgeo.xml")) {
                                dl.openFileDialogSource.FilterIndex = 2;
                            } else {
                                if (dl.openFileDialogSource.FileName.ToLower().EndsWith(".db")) {
                                    dl.openFileDialogSource.FilterIndex = 3;
                                }
                                else
                                {
                                    dl.openFileDialogSource.FilterIndex = 1;
                                }
                            }
                        }
                    }

                    if (xmlReader.Name == "syncOnlyNewer")
                    {
                        xmlReader.Read();
                        dl.checkBoxUpdateOnlyNewer.Checked = (xmlReader.Value == "1");
                    }

                    if (xmlReader.Name == "createParameters")
                    {
                        xmlReader.Read();
                        dl.checkBoxCreateParameters.Checked = (xmlReader.Value == "1");
                    }

                    if (xmlReader.Name == "Parameter")
                    {
                        TypeRecord tr = new ();
                        foundValues++;

                        tr.typeDesite = xmlReader.GetAttribute("datatype");
                        // Older files may hold plain type names, which are mapped to the "xs:"
                        // form here.
                        if (!tr.typeDesite.StartsWith("xs:")) tr.typeDesite = DesiteRevitPlugin.Utility.textToXs(tr.typeDesite);


                        tr.nameRevit = xmlReader.GetAttribute("asRevitParam");

                        string p = xmlReader.GetAttribute("asRevitParamType");
                        // Without a stored Revit type, it is derived from the Desite data type.
                        if (p != null) {
                            tr.typeRevit = RevitTypes.getTypeByName(p);
                        } else {
                            tr.typeRevit = DesiteRevitPlugin.Utility.xsToRevitType(tr.typeDesite);
                        }

                        p = xmlReader.GetAttribute("synchronize");
                        if (p != null) {
                            tr.synchronize = XmlConvert.ToBoolean(p);
                        } else {
                            // A missing synchronize attribute means the mapping is synchronized.
                            tr.synchronize = true;
                        }

                        p = xmlReader.GetAttribute("lastSynchronized");
                        // Imported mappings get DateTime.MinValue, so every value counts as never
                        // synced in this model.
                        // Configs written before the round-trip form hold the date in the culture
                        // of the machine that wrote them.
                        if (p != null && !foreignConfig) {
                            tr.lastSyncDate = DateTime.TryParseExact(p, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date) ? date : Convert.ToDateTime(p);
                        } else {
                            tr.lastSyncDate = DateTime.MinValue;
                        }

                        // After the attributes, reading once more reaches the text node holding
                        // the Desite name.
                        xmlReader.Read();
                        tr.nameDesite = xmlReader.Value;

                        // A later entry with the same key replaces an earlier one, but foundValues
                        // still counts both.
                        synchronizer.TypeRecordDict[tr.getKey()] = tr;

                        foreach (TypeRecord typeRec in synchronizer.TypeRecordList)
                        {
                            // Counts how many imported mappings match a type already present in
                            // the current list.
                            if (tr.getKey() == typeRec.getKey()) countMatches++;
                        }
                    }
                }
            
            }
            xmlReader.Close();

            // Update the config file list
            for (int i = 0; i < synchronizer.TypeRecordList.Count; i++)
            {
                if (synchronizer.TypeRecordDict.ContainsKey(synchronizer.TypeRecordList[i].getKey()))
                {
                    int id = synchronizer.TypeRecordList[i].typeId;
                    // The loaded record replaces the list entry, but the list's typeId is kept,
                    // since ids come from the current source.
                    synchronizer.TypeRecordList[i] = synchronizer.TypeRecordDict[synchronizer.TypeRecordList[i].getKey()];
                    synchronizer.TypeRecordList[i].typeId = id;
                }
                else
                {
                    // Types not in the config are added so the dictionary covers every listed
                    // type.
                    synchronizer.TypeRecordDict.Add(synchronizer.TypeRecordList[i].getKey(), synchronizer.TypeRecordList[i]);
                }
            }

            if (foreignConfig)
            {
                DesiteRevitPlugin.Utility.messageBoxInfo(foundValues.ToString() + " Parameter config sets imported, " + countMatches.ToString() + " matching the current DB.", "Config Import");
            }
            dl.updateDataGridView();
            return true;
        }
    }
}
