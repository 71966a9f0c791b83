/*
 * Runs one CPIXML import inside a single Revit transaction. importCpixmlFile loads the XML and
 * builds three lookups: IDMapping keys to CP ids, non-empty data3D nodes by refID, and property
 * records per id. It then walks every object3D element. For each one it may delete earlier
 * elements carrying the same cpID, resolves a material through MaterialCreator, creates the
 * geometry through GeometricObjectCreator and writes parameters through RevitParamHandler.
 * Progress and cancellation go through ImportDialog, and a TaskDialog at the end summarises the
 * counters and can open the log file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

// Revit Imports
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using DesiteRevitPlugin;

namespace RevitGeometryImport
{
    public class ImportCPIXML
    {
        /// <summary>
        /// The transaction is committed in the finally block, so whatever was created before an
        /// exception, a cancel or an early return stays in the model.
        /// </summary>
        public static void importCpixmlFile(string filename, Document document, bool importMaterials, bool importProperties, bool replaceExisting, DesiteRevitPlugin.LogWriter logWriter, ImportDialog ui)
        {

            Transaction trans = new Transaction(document, "DESITE Plugin: Import from CPIXML");
            trans.Start();

            try
            {

                // Read xmldocument
                XmlDocument doc = new XmlDocument();
                // A null resolver stops XmlDocument from fetching external DTDs or entities while
                // loading.
                doc.XmlResolver = null;
                doc.Load(filename);

                // Read and parse id mapping
                var idmapTags = doc.GetElementsByTagName("IDMapping");
                // Exactly one IDMapping element is required; with none or several, the user is
                // told and the method returns, and the still-empty transaction is committed.
                if (idmapTags.Count != 1)
                {
                    Utility.messageBoxInfo("No <IDMapping> tag found - the file does not seem to be a CPIXML file!", "Output::box");
                    return;
                }

                XmlNodeList idmap_children = idmapTags.Item(0).ChildNodes;
                Dictionary<string, string> cpIdMap = new Dictionary<string, string>();
                // Each "ID" child maps its "k" attribute, the id used by object3D, data3D and
                // property elements, to its "v" attribute, the CP id. A repeated k makes
                // Dictionary.Add throw, which ends the import.
                foreach (XmlNode child in idmap_children)
                {
                    if (child.Name != "ID")
                    {
                        continue;
                    }
                    cpIdMap.Add(child.Attributes["k"].Value, child.Attributes["v"].Value);
                }
                logWriter.WriteLine("Finished reading ID Mapping; " + cpIdMap.Count.ToString() + " IDs found.");

                // Map data3d nodes
                Dictionary<string, XmlNode> data3dnodes = new Dictionary<string, XmlNode>();
                var data3dNodeSet = doc.GetElementsByTagName("data3D");
                // Only data3D elements with children are keyed by refID, so an object whose data3D
                // is empty is later counted as having no data3D. A repeated refID throws.
                foreach (XmlNode child in data3dNodeSet)
                {
                    if (child.HasChildNodes)
                    {
                        data3dnodes.Add(child.Attributes["refID"].Value, child);
                    }
                }
                logWriter.WriteLine("Finished mapping Data Nodes; " + data3dnodes.Count.ToString() + " <data3D> tags found.");

                // Map property nodes
                Dictionary<string, List<PropertyRecord>> propNodes = new Dictionary<string, List<PropertyRecord>>();
                // Need to set up the dummy property so that the cpID gets rendered, for objects with
                // and without properties
                foreach (var tag in cpIdMap.Keys)
                {
                    // Every mapped id starts with a record built from its CP id, so the cpID
                    // parameter is written even when importProperties is off or the object has no
                    // properties.
                    List<PropertyRecord> record = new List<PropertyRecord>();
                    record.Add(new PropertyRecord(cpIdMap[tag]));
                    propNodes.Add(tag, record);
                }
                if (importProperties)
                {
                    var propertyNodeSet = doc.GetElementsByTagName("property");
                    foreach (XmlNode prop in propertyNodeSet)
                    {
                        // Property elements are appended to the list of their refID, after the CP
                        // id record.
                        var refID = prop.Attributes["refID"].Value;
                        List<PropertyRecord> propRecord;
                        if (propNodes.ContainsKey(refID))
                        {
                            propRecord = propNodes[refID];
                        }
                        else
                        {
                            propRecord = new List<PropertyRecord>();
                            propRecord.Add(new PropertyRecord(cpIdMap[refID]));
                            propNodes.Add(refID, propRecord);
                        }
                        propRecord.Add(new PropertyRecord(prop));
                    }
                    logWriter.WriteLine("Finished reading Properties; " + propertyNodeSet.Count.ToString() + " <property> tags found.");
                }

                // Property parameter handler
                RevitSyncProp.RevitParamHandler paramHandler = new RevitSyncProp.RevitParamHandler(ui.getUiApp(), logWriter);
                RevitSyncProp.ErrorFlags errFlags = new RevitSyncProp.ErrorFlags();

                // Every property value is written with the String data type.
                DataType defaultPropDatatype = DataType.String;

                // Create geometry builder
                var objectCreator = new GeometricObjectCreator(logWriter);

                // Get all Cp IDs for deleting before replace
                Dictionary<string, List<ElementId>> idMapping = null;
                if (replaceExisting)
                {
                    // Built once from elements already in the model, so elements created during
                    // this run are not in the map and are not deleted again.
                    idMapping = createCpToRevitIdMappingDict(document);
                }

                // Create materials;
                // First, create instance of class that holds Materials in this file and their corresponding names and IDs;
                // Then, assign to each material ID the corresponding created Revit material ID.
                // At this point CpixmlGeom_Material_Id -> RevitGeom_Material_Id map is saved
                MaterialCreator matCreator = null;
                if (importMaterials)
                {
                    // MaterialCreator receives the CP id map because materials are looked up by CP
                    // id.
                    matCreator = new MaterialCreator(document, doc, cpIdMap);
                }

                // Get all Object data3dParent and iterate over them
                var geomObjectSet3D = doc.GetElementsByTagName("object3D");
                int totalObjects = geomObjectSet3D.Count;
                logWriter.WriteLine("Processing " + totalObjects.ToString() + " <object3D> tags");

                // The counter starts at 1 and each path through the loop, whether skipped or
                // created, advances it exactly once.
                ui.setProgressMaximum(totalObjects);
                int pbar_cnt = 1;
                int nodata3DCount = 0;

                bool cancelled = false;

                foreach (XmlNode objectNode in geomObjectSet3D)
                {
                    // The cancel button is checked before each object; objects already created are
                    // kept when the transaction commits.
                    if (ui.getCancelClicked())
                    {
                        logWriter.WriteLine("Import cancelled by user!");
                        ui.setProgressMessage("Import cancelled by user.");
                        cancelled = true;
                        break;
                    }

                    if (objectNode.Attributes["ID"] == null || objectNode.Attributes["matID"] == null || objectNode.Attributes["name"] == null)
                    {
                        logWriter.WriteLine("WARNING: Skipping Object: Missing Attributes (ID, matID or name) on <object3D> tag!");
                        ui.setProgressValue(pbar_cnt++);
                        // Objects with missing attributes are counted in the creator's error
                        // counter, so they appear among the unresolvable errors in the summary.
                        objectCreator.getImportStatistics().skipped.error++;
                        continue;
                    }

                    //per object properties...
                    // Id: the object's Id in CAD (intended for the refid for the corresponding data3D child)
                    var id = objectNode.Attributes["ID"].Value;
                    // materialId: material Id, used to get the actual material from the corresponding Material node
                    var matid = objectNode.Attributes["matID"].Value;
                    // name: element name
                    var name = objectNode.Attributes["name"].Value;

                    if (!data3dnodes.ContainsKey(id))
                    {
                        // Most likely a Recipe Element - we skip those
                        logWriter.WriteLine("WARNING: Skipping Object ID " + id + " , " + cpIdMap[id] + " : No corresponding <data3D> found!");
                        ui.setProgressValue(pbar_cnt++);
                        nodata3DCount++;
                        continue;
                    }

                    ui.setProgressMessage("Processing Object " + pbar_cnt.ToString() + " / " + totalObjects.ToString() + " (ID " + id + ")");

                    //create real objects
                    var revitMaterialId = ElementId.InvalidElementId;
                    // Without materials, InvalidElementId is passed to the geometry creator.
                    if (matCreator != null)
                    {
                        // We need to get the CP ID here instead of relying on CP internal numbering
                        // the internal numbering does not take into account some categories, and we would need to
                        // re-enumerate the CP IDs in the scene as categories are deleted internally in CP
                        var cpMatId = cpIdMap[matid];
                        // The matID is first translated through IDMapping to a CP id. The creator
                        // then returns an existing Revit material for that CP id or creates one.
                        revitMaterialId = matCreator.getOrCreateMaterialByCpID(document, cpMatId, paramHandler);
                    }

                    logWriter.WriteLine("Creating Object: ID " + id + " , matID " + matid + " , name " + name);

                    // Handle Replacement of existing (seek by value of parameter "cpID") (exit condition using cpIdMap mapping cpID -> Revit ID)
                    if (replaceExisting)
                    {
                        // Every Generic Model element whose cpID parameter equals this object's CP
                        // id is deleted before the new element is created.
                        var cpID = cpIdMap[id];
                        if (idMapping.ContainsKey(cpID))
                        {
                            foreach (var elemId in idMapping[cpID])
                            {
                                document.Delete(elemId);
                                logWriter.WriteLine("Deleted Object prior to re-import: " + cpID);
                            }
                        }
                    }

                    // The CP id, not the file-internal id, is passed on and ends up in the
                    // element's ApplicationDataId.
                    var createdElementId = objectCreator.createObjectFromCpixmlNode(document, doc, data3dnodes[id], cpIdMap[id], name, revitMaterialId);

                    // Parameters are written only when an element was created; the first record in
                    // each list is the cpID record.
                    if (createdElementId != null && propNodes.ContainsKey(id))
                    {
                        // Object created and has associated Parameters (properties)
                        Element createdElement = document.GetElement(createdElementId);

                        foreach (var propRecord in propNodes[id])
                        {
                            // errFlags is passed by reference, so error state accumulates across
                            // all objects and properties.
                            paramHandler.setRevitParameter(document, createdElement, propRecord.tr, propRecord.value, defaultPropDatatype, true, ref errFlags);
                        }
                    }
                    ui.setProgressValue(pbar_cnt++);
                    // Every 10th object, for example when the counter reaches 10, 20 or 30,
                    // pending window messages are processed so the dialog repaints and a cancel
                    // click is registered.
                    if ((pbar_cnt % 10) == 0) System.Windows.Forms.Application.DoEvents();

                }

                int generatedMaterials = 0;
                if (matCreator != null)
                {
                    generatedMaterials = matCreator.countCreatedMaterials();
                }

                // propParamsWritten is the handler's count of parameters set during the whole run.
                showCompletionMessageBox(objectCreator.getImportStatistics(), generatedMaterials, nodata3DCount, paramHandler.propParamsWritten, logWriter.getLogFileName(), cancelled);
            }

            catch
            {
                // The exception is rethrown unchanged; the finally block still commits the
                // transaction.
                throw;
            }
            finally
            {
                trans.Commit();
            }
        }


        /// <summary>
        /// Groups Generic Model elements by their string "cpID" parameter. Elements without the
        /// parameter, with a non-string parameter or with an empty or null value are skipped. One
        /// CP id can map to several elements, and the Contains check keeps each element id once per
        /// list.
        /// </summary>
        private static Dictionary<string, List<ElementId>> createCpToRevitIdMappingDict(Document document)
        {
            var result = new Dictionary<string, List<ElementId>>();

            // Get all Generic Model elements in the model
            var collector = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_GenericModel);
            foreach (var element in collector)
            {
                var cpIdParam = element.LookupParameter("cpID");
                if ((cpIdParam == null) || !cpIdParam.HasValue || (cpIdParam.StorageType != StorageType.String))
                {
                    continue;
                }
                string cpID = cpIdParam.AsString();
                if ((cpID == null) || (cpID == ""))
                {
                    continue;
                }

                List<ElementId> revitElemIdList;
                if (result.ContainsKey(cpID))
                {
                    revitElemIdList = result[cpID];
                }
                else
                {
                    revitElemIdList = new List<ElementId>();
                    result.Add(cpID, revitElemIdList);
                }
                if (!revitElemIdList.Contains(element.Id))
                {
                    revitElemIdList.Add(element.Id);
                }
            }

            return result;
        }

        /// <summary>
        /// Shows a summary dialog after the import
        /// </summary>
        private static void showCompletionMessageBox(ImportStatistics stats, int writtenMaterials, int noData3dCount, int writtenProperties, string logFileName, bool cancelled)
        {
            // Title and instruction depend on cancelled. The body always states the BRep count and
            // adds any other counter only when it is above zero.
            TaskDialog completeDialog = null;
            if (cancelled)
            {
                completeDialog = new TaskDialog("Import cancelled");
                completeDialog.MainInstruction = "Import of CPIXML file stopped by user.";
            }
            else
            {
                completeDialog = new TaskDialog("Import complete");
                completeDialog.MainInstruction = "Import of CPIXML file finished.";
            }
            string message = "";
            // Open and solid BRep objects are reported as one number.
            int totalOpenAndSolidBreps = stats.solidBrep + stats.openBrep;
            message = message + totalOpenAndSolidBreps.ToString() + " Objects created as BRep. \n\n";
            if (stats.openTess > 0)
            {
                message = message + stats.openTess.ToString() + " Objects created as simple Tesselated Mesh as a fallback from BRep Builder errors. \n\n";
            }
            if (noData3dCount > 0)
            {
                message = message + noData3dCount.ToString() + " Objects skipped because no matching <data3D> section was found. \n\n";
            }
            if (stats.skipped.noTriangles > 0)
            {
                message = message + stats.skipped.noTriangles.ToString() + " Objects skipped because no triangles were found. \n\n";
            }
            if (stats.skipped.error > 0)
            {
                message = message + stats.skipped.error.ToString() + " Objects skipped because of unresolvable errors. \n\n";
            }
            if (stats.nameChanged > 0)
            {
                message = message + stats.nameChanged.ToString() + " Object names were changed as the originals were not compliant with Revit Object naming rules. \n\n";
            }

            if (writtenMaterials > 0)
            {
                message = message + writtenMaterials.ToString() + " Materials created. \n\n";
            }

            if (writtenProperties > 0)
            {
                var addtext = "";
                // When properties written do not exceed materials plus objects, the writes are
                // taken to be the one cpID per element. For example, with 40 objects and 5
                // materials, 45 writes show "(cpID only)" and 46 do not.
                if (writtenProperties <= (writtenMaterials + stats.totalObjects()))
                {
                    addtext = " (cpID only)";
                }
                message = message + writtenProperties.ToString() + " Properties written" + addtext + ". \n\n";
            }

            // The log link and the Close button are added only when a log file name exists.
            if (logFileName != "")
            {
                // Strip multiple NL at the end and convert to NBSP for proper line wrapping
                message = message.TrimEnd(new char[] { '\n', ' ' });
                char nonBreakingSpaceChar = '\u00A0';
                // Spaces in the path become non-breaking spaces and each backslash gets spaces
                // around it, so the dialog wraps the path only at folder separators. For example,
                // "C:\My Logs\a.txt" becomes "C: \ My Logs \ a.txt", where the space inside "My
                // Logs" does not break.
                var logFileNameConvertedToNbsp = logFileName.Replace(' ', nonBreakingSpaceChar).Replace("\\", " \\ ");
                completeDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "See log for details", logFileNameConvertedToNbsp);
                completeDialog.CommonButtons = TaskDialogCommonButtons.Close;
            }

            completeDialog.MainContent = message;
            TaskDialogResult result = completeDialog.Show();

            // Choosing the command link opens the log file with its default application.
            if (TaskDialogResult.CommandLink1 == result)
            {
                DesiteRevitPlugin.Utility.openWithDefaultApplication(logFileName);
            }
        }
    }
}
