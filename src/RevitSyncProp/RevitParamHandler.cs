/*
 * Writes externally supplied property values onto Revit elements as parameter values. A handler is
 * built once per run: the constructor swaps the session's shared-parameter file for an empty
 * temporary one, which createProjectParameter needs to add missing project parameters, and Dispose
 * puts the original file back. updateElement matches an element against a flat list of ID
 * patterns, gathers that element's parameter records, merges adjacent records for the same
 * parameter and passes each value to setRevitParameter, which converts it to the Revit storage
 * type and writes it. Read-only parameters on family instances are queued per document and later
 * written by handleDelayedFamilyInstanceParameters through an associated family parameter on the
 * top-level instance. updateGroup dissolves a single-instance group, updates its members and
 * groups them again.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using DesiteRevitPlugin;
using RevitSyncProp;

namespace RevitSyncProp
{
    /// <summary>
    /// The handler must be disposed so the user's shared-parameter file setting is restored and the
    /// temporary file deleted. Its public counters are read by callers after a run.
    /// </summary>
    public class RevitParamHandler : IDisposable
    {
        public enum HandlerResult
        {
            /// <summary>
            /// Same value that updateElement returns when the element still belongs to a group in
            /// the document, so an int result can be compared against this member.
            /// </summary>
            Grouped = 2
        }

        /// <summary>
        /// Feet per metre. valueToDouble multiplies metric lengths by it once, areas twice and
        /// volumes three times, because Revit stores these in feet-based units. Example: 2 m
        /// becomes 6.5616798.
        /// </summary>
        const double _FOOT = 3.2808399;
        Autodesk.Revit.UI.UIApplication _uiApp;
        /// <summary>
        /// Shared-parameter file path that was active before construction; Dispose writes it back.
        /// </summary>
        string _oriFile;
        /// <summary>
        /// Empty temporary shared-parameter file with a unique name under the system temp folder,
        /// set as the session's file for the handler's lifetime.
        /// </summary>
        string _tempFile;
        /// <summary>
        /// Static, so every construction replaces it for all instances. It holds every category of
        /// the active document that accepts bound parameters, and each new project parameter is
        /// bound to all of them.
        /// </summary>
        static Autodesk.Revit.DB.CategorySet _cats;
        LogWriter _logWriter;
        /// <summary>
        /// Incremented once per successful setRevitParameter call, not once per Revit parameter
        /// set.
        /// </summary>
        public int propParamsWritten { get; private set; }
        /// <summary>
        /// Counts elements for which updateElement wrote at least one parameter; each element
        /// counts once per call.
        /// </summary>
        public int propElementsAffected { get; private set; }
        /// <summary>
        /// handleDelayedFamilyInstanceParameters adds to it; unlike propParamsWritten it is not
        /// reset there.
        /// </summary>
        public int propAssociatedParamsWritten { get; private set; }
        /// <summary>
        /// Read-only parameters on family instances waiting for the delayed pass, keyed by the
        /// document they were found in; the hash set skips a record already queued under the same
        /// document.
        /// </summary>
        Dictionary<Autodesk.Revit.DB.Document, HashSet<FamilyInstanceParameterRecord>>
            _delayedFamilyInstanceParams = new Dictionary<Autodesk.Revit.DB.Document, HashSet<FamilyInstanceParameterRecord>>();

        public RevitParamHandler(Autodesk.Revit.UI.UIApplication app, LogWriter log)
        {
            _uiApp = app;
            // Read before the path is replaced below so Dispose can restore it.
            _oriFile = _uiApp.Application.SharedParametersFilename;

            // All Categories which allow Bound Parameters
            _cats = new Autodesk.Revit.DB.CategorySet();
            // Categories come from the active UI document, not from any document later passed to
            // the update methods.
            foreach (Autodesk.Revit.DB.Category cat in _uiApp.ActiveUIDocument.Document.Settings.Categories)
            {
                if (cat.AllowsBoundParameters)
                {
                    _cats.Insert(cat);
                }
            }

            // Create a temporary Shared Parameters file;
            _tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cptemp" + Guid.NewGuid().ToString("N") + ".txt");
            // The file must exist before it is assigned; the using block closes the handle
            // returned by File.Create at once, leaving an empty file.
            using (System.IO.File.Create(_tempFile)) { };
            // From here on, OpenSharedParameterFile in createProjectParameter works on this empty
            // file, so the temporary definition groups land there and not in the user's own
            // shared-parameter file.
            _uiApp.Application.SharedParametersFilename = _tempFile;

            _logWriter = log;
            propParamsWritten = 0;
            propElementsAffected = 0;
        }

        /// <summary>
        /// Restores the original shared-parameter file path before deleting the temporary file;
        /// without Dispose the session keeps pointing at the temporary path.
        /// </summary>
        public void Dispose()
        {
            _uiApp.Application.SharedParametersFilename = _oriFile;
            System.IO.File.Delete(_tempFile);
        }
        // Delayed Writing of parameters on Family Instance is necessary because it will reregister the Element and move handle to end of list
        public bool hasDelayedFamilyInstanceProperties()
        {
            // Sums the queued records over all documents; false for an empty dictionary or for
            // documents whose sets are all empty.
            int s = 0;
            foreach (HashSet<FamilyInstanceParameterRecord> fparams in _delayedFamilyInstanceParams.Values)
            {
                s += fparams.Count;
            }
            return (s > 0);
        }

        /// <summary>
        /// Adds a project parameter named and typed by tr by way of a throwaway shared-parameter
        /// definition, bound as instance or type parameter to every category in _cats. Returns
        /// false when a binding with the same name and data type already exists, when the new
        /// definition is invalid, or when any step throws; the exception is logged, not rethrown.
        /// </summary>
        public bool createProjectParameter(Autodesk.Revit.UI.UIApplication app, TypeRecord tr, Autodesk.Revit.DB.Category cat,
            Autodesk.Revit.DB.ForgeTypeId group, bool instanceParameter)
        {
            try
            {
                Autodesk.Revit.DB.BindingMap bindingMap = app.ActiveUIDocument.Document.ParameterBindings;
                Autodesk.Revit.DB.DefinitionBindingMapIterator iter = bindingMap.ForwardIterator();
                iter.Reset();
                // Walks every existing binding; a definition with the same name but a different
                // data type does not block creation.
                while (iter.MoveNext())
                {
                    Autodesk.Revit.DB.Definition def = iter.Key;
                    if (def is not null)
                    {
                        if (def.Name == tr.nameRevit)
                        {
                            if (def.GetDataType() == tr.typeRevit)
                            {
                                _logWriter.WriteLine("WARNING: Trying to create Parameter Type '" + tr.nameRevit +
                                    " (" + RevitTypes.getNameByType(tr.typeRevit) + ")' a second time!");
                                return false;
                            }
                        }
                    }
                }
                // Create temporary Group and Shared Parameter, so we can add a Revit Proj. Parameter using Shared Parameter
                Autodesk.Revit.DB.DefinitionGroup groupTemp = _uiApp.Application.OpenSharedParameterFile().Groups.Create("TemporaryDefintionGroup" + Guid.NewGuid().ToString("N"));
                // The definition group created above carries a GUID suffix, so repeated calls in
                // one session never collide on a group name; the definition takes its name and
                // spec type straight from tr and is made visible.
                Autodesk.Revit.DB.ExternalDefinitionCreationOptions extDefOpt = new Autodesk.Revit.DB.ExternalDefinitionCreationOptions(tr.nameRevit, tr.typeRevit);
                extDefOpt.Visible = true;
                Autodesk.Revit.DB.ExternalDefinition SPDef = groupTemp.Definitions.Create(extDefOpt) as Autodesk.Revit.DB.ExternalDefinition;
                // A definition that Revit reports invalid is not bound; its temporary group stays
                // in the temporary file, which Dispose deletes.
                if (!SPDef.IsValidObject)
                {
                    _logWriter.WriteLine("WARNING: Creation of Parameter Type '" + tr.nameRevit + "' failed because of invalid ExternalDefinition");
                    return false;
                }
                // Create the Category Set for the Binding, INSTANCE:TYPE 
                Autodesk.Revit.DB.Binding bind = null;
                if (instanceParameter)
                {
                    bind = app.Application.Create.NewInstanceBinding(_cats);
                }
                else
                {
                    bind = app.Application.Create.NewTypeBinding(_cats);
                }
                // The group passes through unchanged; setRevitParameter sends null for every
                // parameter except the match-key parameter, which goes to Identity Data.
                bindingMap.Insert(SPDef, bind, group);
            }
            catch (Exception ex)
            {
                _logWriter.WriteLine("ERROR: Creation of Parameter Type '" + tr.nameRevit + "' failed!");
                _logWriter.WriteLine("CAUGHT EXCEPTION: " + ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes pvalue into every parameter of element that matches tr by name and data type,
        /// creating a missing one first when createNewParameter is set. Returns false for a null
        /// value, a missing parameter without creation, any read-only match, or a failed conversion
        /// or Set. When several parameters match, the result reflects only the last Set call. A
        /// true result adds one to propParamsWritten.
        /// </summary>
        public bool setRevitParameter(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element element, TypeRecord tr, object pvalue, 
            DataType ptype, bool createNewParameter, ref ErrorFlags errorFlags)
        {
            // A null value is rejected silently, without a log line or error flag.
            if (pvalue == null)
            {
                return false;
            }
            List<Autodesk.Revit.DB.Parameter> paramList = getRevitParameterList(element, tr);
            if (paramList.Count == 0)
            {
                // Without permission to create, the missing parameter is flagged in errorFlags and
                // the value dropped.
                if (!createNewParameter)
                {
                    _logWriter.WriteLine("WARNING: Element '" + element.Name + " (" + element.Id + ")' does not have the Parameter '"
                        + tr.nameRevit + " (" + RevitTypes.getNameByType(tr.typeRevit) + ")'; Value '" + pvalue.ToString() + "' not written!");
                    errorFlags.missingParameter = true;
                    return false;
                }
                Autodesk.Revit.DB.ForgeTypeId group = null;
                string infoMsg = "Element '" + element.Name + " (" + element.Id + ")' does not have the Parameter '" + tr.nameRevit + " (" +
                    RevitTypes.getNameByType(tr.typeRevit) + ")', creating it in group ";
                // Only the parameter with this exact name goes to Identity Data; for all others
                // group stays null and the log names 'Other'.
                if (tr.nameRevit != "cpiFitMatchKey")
                {
                    infoMsg += "'Other'";
                }
                else
                {
                    group = Autodesk.Revit.DB.GroupTypeId.IdentityData;
                    infoMsg += "'Identity Data'";
                }
                _logWriter.WriteLine(infoMsg);
                // The bool result is not used; the list is read again instead, and if creation
                // failed it stays empty, so both loops below are skipped and the method returns
                // false.
                createProjectParameter(_uiApp, tr, element.Category, group, true);
                paramList = getRevitParameterList(element, tr);
            }

            // set Parameters, special cases are read-only,numbers,elementId
            Boolean readOnly = false;
            // Every match is checked before any is written, so one read-only parameter stops the
            // whole value from being written, even to matches that are writable.
            foreach (Autodesk.Revit.DB.Parameter p in paramList)
            {
                if (p.IsReadOnly)
                {                    
                    // Family instance parameters are queued instead of failing;
                    // handleDelayedFamilyInstanceParameters later tries to reach them through an
                    // associated family parameter. Only non-family elements raise the readOnly
                    // error flag here.
                    if (element is Autodesk.Revit.DB.FamilyInstance) // means there is a family in element
                    {
                        // Delayed Writing of parameters on Family Instance is necessary because it will reregister
                        // the Element and move handle to end of list
                        FamilyInstanceParameterRecord fpr = new FamilyInstanceParameterRecord(); 
                        fpr.param = p;
                        fpr.fInst = (Autodesk.Revit.DB.FamilyInstance) element;
                        fpr.ptype = ptype;
                        fpr.pvalue = pvalue;
                        fpr.tr = tr;
                        // Creates the per-document set on first use.
                        if (!_delayedFamilyInstanceParams.ContainsKey(doc))
                        {
                            _delayedFamilyInstanceParams.Add(doc, new HashSet<FamilyInstanceParameterRecord>());
                        }
                        if (!_delayedFamilyInstanceParams[doc].Contains(fpr))
                        {
                            _delayedFamilyInstanceParams[doc].Add(fpr);
                        }
                        _logWriter.WriteLine("NOTE: Parameter '" + tr.nameRevit + "' on FamilyInstance '" + element.Name + " (" 
                            + element.Id + ")' is Read Only - Writing delayed");                        
                    } 
                    else
                    {
                        errorFlags.readOnly = true;
                        _logWriter.WriteLine("ERROR: Parameter '" + tr.nameRevit + "' on Element '" + element.Name + " (" + element.Id + ")' is Read Only!");
                    }
                    // Set for queued and failed parameters alike, so the caller sees false in both
                    // cases.
                    readOnly = true;
                }
            }
            if (readOnly)
            {
                return false;
            }

            Boolean success = false;
            // Each branch tests a separate type predicate of tr; a spec matching none of them
            // leaves success false.
            foreach (Autodesk.Revit.DB.Parameter p in paramList)
            {
                if (tr.typeRevitIsDouble())
                {
                    double val = valueToDouble(pvalue, tr, ptype, ref errorFlags);
                    // Parameter.Set is overloaded by value type; the converted double, int, string
                    // or ElementId selects the overload.
                    success = p.Set(val);
                }
                if (tr.typeRevitIsInteger())
                {
                    int val = valueToInteger(pvalue, tr, ptype, ref errorFlags);
                    success = p.Set(val);
                }
                if (tr.typeRevitIsString())
                {
                    string val = valueToString(pvalue, tr, ptype, ref errorFlags);
                    success = p.Set(val);
                }
                if (tr.typeRevitIsElementId())
                {
                    Autodesk.Revit.DB.ElementId val = valueToElementId(doc, pvalue, tr, ptype, ref errorFlags);
                    // An id that could not be resolved or created is not passed to Set;
                    // valueToElementId has already logged it.
                    if (val == null || val == Autodesk.Revit.DB.ElementId.InvalidElementId)
                    {
                        success = false;
                    }
                    else
                    {
                        success = p.Set(val);
                    }                                            
                }
            }
            if (success)
            {
                propParamsWritten += 1;
            }
            return success;
        }

        public double valueToDouble(object pvalue, TypeRecord tr, DataType ptype, ref ErrorFlags errorFlags)
        {
            if (ptype != DataType.Double && ptype != DataType.Int)
            {
                errorFlags.typeCast = true;
                _logWriter.WriteLine("WARNING: Type cast on property '" + tr.nameRevit + "' : Value '" + pvalue.ToString() + "' was converted from " +
                    tr.typeDesite + " to Double (" + RevitTypes.getNameByType(tr.typeRevit) + ")");
            }
            double d = 0.0;
            try
            {
                System.Globalization.NumberStyles ns = System.Globalization.NumberStyles.AllowLeadingWhite |
                    System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign |
                    System.Globalization.NumberStyles.AllowTrailingSign | System.Globalization.NumberStyles.AllowDecimalPoint |
                    System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowCurrencySymbol;
                decimal dec;
                System.Globalization.CultureInfo ci;
                // A period in the text selects the invariant culture, where it is the decimal
                // point ('2.5' gives 2.5); without one, German formatting is used, where the comma
                // is the decimal point ('2,5' gives 2.5).
                if (pvalue.ToString().Contains("."))
                {
                    ci = System.Globalization.CultureInfo.InvariantCulture;
                }
                else
                {
                    ci = System.Globalization.CultureInfo.CreateSpecificCulture("de-DE");
                }
                if (decimal.TryParse(pvalue.ToString(), ns, ci, out dec))
                {
                    d = (double)dec;
                }
                else
                {
                    ci = System.Globalization.CultureInfo.CurrentCulture;
                    if (decimal.TryParse(pvalue.ToString(), ns, ci, out dec))
                    {
                        d = (double)dec;
                    }
                    else
                    {
                        // Last resort for values both decimal parses reject; it throws for input
                        // it cannot read, which lands in the catch below.
                        d = Convert.ToDouble(pvalue);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed conversion still returns a value: 0.0, which stays 0.0 after unit
                // scaling.
                errorFlags.typeCastFail = true;
                _logWriter.WriteLine("ERROR: Type cast to Double has FAILED for value '" + pvalue.ToString() + "', writing 0.0 instead!");
                _logWriter.WriteLine("CAUGHT EXCEPTION: " + ex.ToString());
            }
            // Example: 2.5 for a Length spec becomes 2.5 × 3.2808399 ≈ 8.2021; 10 for an Area
            // becomes about 107.639; a Volume uses the factor cubed, about 35.3147.
            if (tr.typeRevit == Autodesk.Revit.DB.SpecTypeId.Length)
            {
                d = d * _FOOT;
            }
            if (tr.typeRevit == Autodesk.Revit.DB.SpecTypeId.Area)
            {
                d = d * _FOOT * _FOOT;
            }
            if (tr.typeRevit == Autodesk.Revit.DB.SpecTypeId.Volume)
            {
                d = d * _FOOT * _FOOT * _FOOT;
            }
            return d;
        }

        /// <summary>
        /// Converts pvalue to an int, mapping the texts 'true' and 'false' in any letter case to 1
        /// and 0. Other input goes through Convert.ToInt32: a boxed fractional double is rounded to
        /// the nearest integer, ties to even (2.5 gives 2, 3.5 gives 4), while fractional or
        /// unreadable text throws; then 0 is returned with typeCastFail set.
        /// </summary>
        public int valueToInteger(object pvalue, TypeRecord tr, DataType ptype, ref ErrorFlags errorFlags)
        {
            if (ptype != DataType.Int && ptype != DataType.Double)
            {
                errorFlags.typeCast = true;
                _logWriter.WriteLine("WARNING: Type cast on property '" + tr.nameRevit + "' : Value '" + pvalue.ToString() + "' was converted from " +
                    tr.typeDesite + " to Integer (" + RevitTypes.getNameByType(tr.typeRevit) + ")");
            }
            int i = 0;
            try
            {
                if (pvalue.ToString().ToLower() == "false")
                {
                    i = 0;
                }
                else if (pvalue.ToString().ToLower() == "true")
                {
                    i = 1;
                }
                else
                {
                    i = Convert.ToInt32(pvalue);
                }                
            }
            catch (Exception ex)
            {
                errorFlags.typeCastFail = true;
                _logWriter.WriteLine("ERROR: Type cast to Integer has FAILED for value '" + pvalue.ToString() + "', writing 0 instead!");
                _logWriter.WriteLine("CAUGHT EXCEPTION: " + ex.ToString());
            }
            return i;
        }

        /// <summary>
        /// Same rules as valueToInteger with a 64-bit result; valueToElementId uses it to build ids
        /// from integer values.
        /// </summary>
        public long valueToLongInteger(object pvalue, TypeRecord tr, DataType ptype, ref ErrorFlags errorFlags)
        {
            if (ptype != DataType.Int && ptype != DataType.Double)
            {
                errorFlags.typeCast = true;
                _logWriter.WriteLine("WARNING: Type cast on property '" + tr.nameRevit + "' : Value '" + pvalue.ToString() + "' was converted from " +
                    tr.typeDesite + " to Long Integer (" + RevitTypes.getNameByType(tr.typeRevit) + ")");
            }
            long l = 0;
            try
            {
                if (pvalue.ToString().ToLower() == "false")
                {
                    l = 0;
                }
                else if (pvalue.ToString().ToLower() == "true")
                {
                    l = 1;
                }
                else
                {
                    l = Convert.ToInt64(pvalue);
                }
            }
            catch (Exception ex)
            {
                errorFlags.typeCastFail = true;
                _logWriter.WriteLine("ERROR: Type cast to Long Integer has FAILED for value '" + pvalue.ToString() + "', writing 0 instead!");
                _logWriter.WriteLine("CAUGHT EXCEPTION: " + ex.ToString());
            }
            return l;
        }

        /// <summary>
        /// Any value converts; only String and URI sources count as exact, others set typeCast and
        /// log a warning. On the setRevitParameter path pvalue is non-null, since null is rejected
        /// there first.
        /// </summary>
        public string valueToString(object pvalue, TypeRecord tr, DataType ptype, ref ErrorFlags errorFlags)
        {
            if (ptype != DataType.String && ptype != DataType.URI)
            {
                errorFlags.typeCast = true;
                _logWriter.WriteLine("WARNING: Type cast on property '" + tr.nameRevit + "' : Value '" + pvalue.ToString() + "' was converted from " +
                    tr.typeDesite + " to String (" + RevitTypes.getNameByType(tr.typeRevit) + ")");
            }
            return Convert.ToString(pvalue);
        }

        /// <summary>
        /// Resolves pvalue to an ElementId. Text is handled only for Material reference specs: a
        /// material with exactly that name is looked up, and one is created under that name if none
        /// exists. An Int value becomes an id directly. Any success still sets typeCast and logs a
        /// warning; any other source type or a failed creation returns InvalidElementId with
        /// typeCastFail set.
        /// </summary>
        public Autodesk.Revit.DB.ElementId valueToElementId(Autodesk.Revit.DB.Document doc, object pvalue, 
            TypeRecord tr, DataType ptype, ref ErrorFlags errorFlags)
        {
            Boolean typecast = false;
            Autodesk.Revit.DB.ElementId id = Autodesk.Revit.DB.ElementId.InvalidElementId;
            if (ptype == DataType.String)
            {
                if (tr.typeRevit == Autodesk.Revit.DB.SpecTypeId.Reference.Material)
                {
                    // Stops at the first material whose name matches exactly, case-sensitive.
                    foreach (Autodesk.Revit.DB.Element el in new Autodesk.Revit.DB.FilteredElementCollector(doc).WherePasses(new Autodesk.Revit.DB.ElementClassFilter(typeof(Autodesk.Revit.DB.Material))))
                    {
                        if (el.Name == pvalue.ToString())
                        {
                            id = el.Id;
                            typecast = true;
                            break;
                        }
                    }
                    if (!typecast)
                    {
                        try
                        {
                            // Creating a material changes the document; a throw from
                            // Material.Create is swallowed and ends as a failed conversion.
                            id = Autodesk.Revit.DB.Material.Create(doc, pvalue.ToString());
                            typecast = true;
                        }
                        catch
                        {
                            id = Autodesk.Revit.DB.ElementId.InvalidElementId;
                            typecast = false;
                        }
                    }
                }
            }
            if (ptype == DataType.Int)
            {
                // With ptype Int, valueToLongInteger logs no cast warning of its own. Example:
                // 12345 gives an ElementId with the value 12345.
                id = new Autodesk.Revit.DB.ElementId(valueToLongInteger(pvalue, tr, ptype, ref errorFlags));
                typecast = true;
            }

            if (typecast)
            {
                errorFlags.typeCast = true;
                _logWriter.WriteLine("WARNING: Type cast on property '" + tr.nameRevit + "' : Value '" + pvalue.ToString() + "' was converted from " +
                    tr.typeDesite + " to ElementId (" + RevitTypes.getNameByType(tr.typeRevit) + ")");

            }
            else
            {
                errorFlags.typeCastFail = true;
                _logWriter.WriteLine("WARNING: Type cast FAILED for property '" + tr.nameRevit + "' : Value '" + pvalue.ToString() +
                    "' could not be converted to ElementId (" + RevitTypes.getNameByType(tr.typeRevit) + ") - skipping!");
            }
            return id;
        }


        /// <summary>
        /// Parameters of the element that share tr's name but have another data type are left out,
        /// so a same-named parameter of the wrong type counts as missing.
        /// </summary>
        public List<Autodesk.Revit.DB.Parameter> getRevitParameterList(Autodesk.Revit.DB.Element element, TypeRecord tr)
        {
            List<Autodesk.Revit.DB.Parameter> paramList = new List<Autodesk.Revit.DB.Parameter>();
            foreach (Autodesk.Revit.DB.Parameter p in element.GetParameters(tr.nameRevit))
            {
                if (p.Definition.GetDataType() == tr.typeRevit)
                {
                    paramList.Add(p);
                }
            }
            return paramList;
        }

        /// <summary>
        /// objIDdata is read as pairs: an ID pattern string at each even position and the object
        /// index at the following odd position. An element matches a pattern that contains its
        /// Revit UniqueId, the GUID derived from it or that GUID's IFC form; every matching pair
        /// adds its index, so one element can yield several indices.
        /// </summary>
        public static List<int> getObjectIndexesByIDmatching(Autodesk.Revit.DB.Element element, List<Object> objIDdata)
        {
            List<int> objectIndices = new List<int>();
            string id = element.UniqueId.ToString();
            string guid = Utility.UniqueID_to_GUID(id);
            string ifcGuid = Utility.GUID_to_IFCGUID(guid);
            // An empty converted id is replaced by a marker, since any string contains the empty
            // string and every pattern would otherwise match.
            if (guid == "") guid = "###ERROR###";
            if (ifcGuid == "") ifcGuid = "###ERROR###";
            for (int i = 0; i < objIDdata.Count; i = i + 2)
            {
                string ptrn = objIDdata[i] as string;
                if (ptrn.Contains(id) || ptrn.Contains(guid) || ptrn.Contains(ifcGuid))
                {
                    objectIndices.Add(Convert.ToInt32(objIDdata[i + 1]));
                }
            }
            return objectIndices;
        }


        /// <summary>
        /// Writes all parameter records belonging to one element. Records are fetched through the
        /// element's matched object indices and processed in order; runs of adjacent records with
        /// the same typeId are merged into one write. With checkLastSynchronization set, a value is
        /// written only if its update time is later than the type record's lastSyncDate. Records
        /// whose typeId is unknown in idToTypeRecord are ignored.
        /// </summary>
        public int updateElement(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element element, List<Object> objID,
            Dictionary<string, List<ParameterRecord>> parameterTable, Hashtable idToTypeRecord, bool checkLastSynchronization,
            bool createNewParameter, ref ErrorFlags errorFlags)
        {
            int paramsWritten = 0;
            IList<int> objIndex = getObjectIndexesByIDmatching(element, objID);
            if (objIndex.Count == 0)
            {
                // 0: the element matches no ID pattern.
                return 0;
            }
            IList<ParameterRecord> cpRecordSet = getParamRecList(objIndex, parameterTable);
            // Stays true only if none of the element's records has a typeId known to
            // idToTypeRecord; then 1 is returned.
            Boolean typeIdInvalid = true;

            // Last multi-value warning logged, so a run of differing values logs the same message
            // once instead of once per pair.
            string dupMsg = "";
            // Collects distinct non-null string values of a run; the last record of the run joins
            // them.
            HashSet<string> concatStrings = new HashSet<string>();
            // Latest update time seen in the current run of records; reset to MinValue after each
            // written or skipped parameter.
            DateTime lastUpdateMultivalues = DateTime.MinValue;
            for (int I = 0; I < cpRecordSet.Count; I++)
            {
                if (idToTypeRecord.ContainsKey(cpRecordSet[I].typeId))
                {
                    typeIdInvalid = false;
                    // Elements still inside a group are not written; the caller gets Grouped so
                    // the group can be dissolved and the element retried.
                    if (doc.GetElement(element.GroupId) is Autodesk.Revit.DB.Group)
                    {
                        // Element in a group and on top level of doc - Ungroup group and try again
                        return (int)HandlerResult.Grouped;
                    }
                    // Hashtable returns object, so the type record is cast; the key was checked
                    // just above.
                    TypeRecord tr = idToTypeRecord[cpRecordSet[I].typeId] as TypeRecord;
                    
                    // Double entries for same parameter?
                    if (cpRecordSet.Count > I + 1 && cpRecordSet[I].typeId == cpRecordSet[I + 1].typeId)
                    {
                        // A record followed by one with the same typeId is part of a run: only its
                        // update time and, for differing string values, its text are kept before
                        // moving on, and the last record of the run does the write. Only
                        // neighbours are compared, so equal typeIds separated by other records are
                        // written separately.
                        if (cpRecordSet[I].updated > lastUpdateMultivalues)
                        {
                            lastUpdateMultivalues = cpRecordSet[I].updated;
                        }
                        // Equal neighbouring values need no merge and raise no flag.
                        if (!cpRecordSet[I].value.Equals(cpRecordSet[I + 1].value))
                        {
                            // The multipleValues flag is held back when version checking is on and
                            // nothing in the run so far is newer than the last synchronization.
                            if (!checkLastSynchronization || lastUpdateMultivalues > tr.lastSyncDate)
                            {
                                errorFlags.multipleValues = true;
                            }
                            string msg;
                            // Only string runs are merged; for other types the last record's value
                            // is the one written.
                            if (cpRecordSet[I].type == DataType.String && cpRecordSet[I].value is not null)
                            { 
                                concatStrings.Add(Convert.ToString(cpRecordSet[I].value));
                                msg = "WARNING: Multiple values for parameter '" + tr.nameRevit + "' on element '" +
                                    element.Name + " (" + element.Id + ")' - strings concatenated";                                
                            }
                            else
                            {
                                msg = "WARNING: Multiple values for parameter '" + tr.nameRevit + "' on element '" +
                                    element.Name + " (" + element.Id + ")' - ONLY LAST VALUE USED";
                            }
                            if (msg != dupMsg)
                            {
                                _logWriter.WriteLine(msg);
                            }
                            dupMsg = msg;
                        }
                        continue;
                    }
                    // only last entry of multi valkues has valid element and can be written
                    object pvalue;
                    // Worked example: three adjacent string records 'A', 'B', 'A' for one typeId
                    // collect 'A' and 'B' from the first two; the last adds 'A' again, which the
                    // set ignores, and the joined value is like 'A | B'.
                    if (concatStrings.Count > 0)
                    {
                        concatStrings.Add(cpRecordSet[I].value.ToString());
                        string cs = "";
                        foreach (string s in concatStrings)
                        {
                            if (!String.IsNullOrEmpty(s))
                            {
                                cs += s + " | ";
                            }
                        }
                        // Strips the trailing ' | ' left by the loop; a run whose strings are all
                        // empty yields an empty string.
                        if (cs.Length > 3)
                        {
                            cs = cs.Remove(cs.Length - 3, 3);
                        }
                        pvalue = cs;
                        concatStrings.Clear();
                        if (cpRecordSet[I].updated > lastUpdateMultivalues)
                        {
                            lastUpdateMultivalues = cpRecordSet[I].updated;
                        }
                    }
                    else
                    {
                        // Without collected strings the last record's value and its own update
                        // time are used.
                        pvalue = cpRecordSet[I].value;
                        lastUpdateMultivalues = cpRecordSet[I].updated;
                    }
                    
                    // Last Update time, normal case, verwriting old values!
                    if (checkLastSynchronization && lastUpdateMultivalues <= tr.lastSyncDate)
                    {
                        _logWriter.WriteLine("Parameter skipped: '" + tr.nameRevit + "', value '" + pvalue
                            + "' NOT written to element '" + element.Name + " (" + element.Id
                            + ")' - Last Update: " + lastUpdateMultivalues.ToString()
                            + ", Last Synchronization: " + tr.lastSyncDate.ToString());
                        // Resetting here keeps a skipped run's timestamp out of the next run.
                        lastUpdateMultivalues = DateTime.MinValue;
                        continue;
                    }

                    // Set the parameter
                    if (setRevitParameter(doc, element, tr, pvalue, cpRecordSet[I].type, createNewParameter, ref errorFlags))
                    {
                        _logWriter.WriteLine("Parameter written: '" + tr.nameRevit + "', value '" + pvalue
                            + "' written to element '" + element.Name + " (" + element.Id + ")'");
                        paramsWritten += 1;
                    }
                    lastUpdateMultivalues = DateTime.MinValue;
                }
            }
            // Return values: 0 = nothing happened, 1 = element id not stored in shared params, 2 = InvalidTypeIdException in element is Group, 3 = parameters written, 4 = element was updated, but no parameters written (e.g. because of version control)
            if (typeIdInvalid)
            {
                return 1;
            }
            else if (paramsWritten > 0)
            {
                // An element counts as affected once, however many parameters were written.
                propElementsAffected += 1;
                return 3;
            }
            else
            {
                // 4 also covers runs where every value was skipped by date, queued as read-only,
                // or failed to convert.
                return 4;
            }
        }


        /// <summary>
        /// Concatenates the record lists stored under each index's decimal text key, in index
        /// order; indices without an entry are skipped, and a repeated index adds its records
        /// twice.
        /// </summary>
        public static List<ParameterRecord> getParamRecList(IList<int> objIndex, Dictionary<string, List<ParameterRecord>> parameterTable)
        {
            List<ParameterRecord> paramRecords = new List<ParameterRecord>();
            foreach (int index in objIndex)
            {
                if (parameterTable.ContainsKey(index.ToString()))
                {
                    paramRecords.AddRange(parameterTable[index.ToString()]);
                }
            }
            return paramRecords;
        }

        /// <summary>
        /// Writes parameters to the members of a group by dissolving it, updating each member
        /// through updateElement and grouping the same members again. It gives up, setting an error
        /// flag, when the group type has more than one placed instance, when the group is itself
        /// nested in a group, or when any member is a group, grid or family instance.
        /// </summary>
        public void updateGroup(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Group group, List<Object> objID,
            Dictionary<string, List<ParameterRecord>> parameterTable, Hashtable idToTypeRecord, bool checkLastSynchronization, 
            bool createNewParameter, ref ErrorFlags errorFlags)
        {

            string groupName = group.Name;
            string groupId = group.Id.ToString();
            ICollection<Autodesk.Revit.DB.ElementId> ids = group.GetMemberIds();
            // An empty group is left alone without a log line.
            if (ids.Count == 0)
            {
                return;
            }

            //groupmap
            Autodesk.Revit.DB.GroupType gtype = group.GroupType;
            string gtypename = gtype.Name;
            // The old type is deleted after regrouping, which is only done when this group is its
            // type's sole instance.
            Boolean oneInstance = gtype.Groups.Size == 1;

            if (!oneInstance)
            {
                errorFlags.group = true;
                _logWriter.WriteLine("WARNING: No parameters are written to elements in group '" + groupName + " (" + groupId
                    + ")' because there is more than one instance of this Group Type!");
                return;
            }

            // checking for gruops/arrays/nested families
            if (!group.GroupId.Equals(Autodesk.Revit.DB.ElementId.InvalidElementId))
            {
                errorFlags.nestedGroup = true;
                _logWriter.WriteLine("WARNING: No parameters are written to elements in group '" + groupName + " (" + groupId
                    + ")' because it is a nested group!");
                return;
            }

            // Any member that is a group, grid or family instance aborts before anything in the
            // document is changed.
            foreach (Autodesk.Revit.DB.ElementId elementId in ids)
            {
                if (doc.GetElement(elementId) is Autodesk.Revit.DB.Group ||
                    doc.GetElement(elementId) is Autodesk.Revit.DB.Grid ||
                    (doc.GetElement(elementId) is Autodesk.Revit.DB.FamilyInstance))
                {
                    errorFlags.nestedGroup = true;
                    _logWriter.WriteLine("WARNING: No parameters are written to elements in group '" + groupName + " (" + groupId
                        + ")' because it is a nested group or an Array!");
                    return;
                }
            }

            // Save values in case of error
            int valueParamsWritten = this.propParamsWritten;
            int valueElementsAffected = this.propElementsAffected;

            // will be a good group different usage
            ids = group.UngroupMembers();
            // ids now holds the members returned by UngroupMembers.
            _logWriter.WriteLine("Group dissolved: '" + groupName + " (" + groupId + ")'");

            // Ungrouped. update each element
            foreach (Autodesk.Revit.DB.ElementId elementId in ids)
            {
                Autodesk.Revit.DB.Element ungroupedElement = doc.GetElement(elementId);
                // The result code is not checked; after ungrouping, the group check in
                // updateElement no longer stops these members.
                this.updateElement(doc, ungroupedElement, objID, parameterTable, idToTypeRecord, checkLastSynchronization,
                    createNewParameter, ref errorFlags);
            }

            // Recreate group
            Autodesk.Revit.DB.Group restoredGroup = doc.Create.NewGroup(ids);
            // NewGroup builds a fresh group type; the old type is deleted next so its name is
            // free, and the new type takes it, keeping the group type name unchanged.
            Autodesk.Revit.DB.GroupType newType = restoredGroup.GroupType;

            if (oneInstance)
            {
                doc.Delete(gtype.Id);
                newType.Name = gtypename;
            }
            else
            {
                try
                {
                    restoredGroup.GroupType = gtype;
                    doc.Delete(newType.Id);
                }
                catch
                {
                }
                finally
                {
                    errorFlags.group = true;
                    // Restore parameter counters in case of error
                    this.propParamsWritten = valueParamsWritten;
                    this.propElementsAffected = valueElementsAffected;
                }
            }

            // The group is checked only after the type swap.
            if (!restoredGroup.IsValidObject)
            {
                _logWriter.WriteLine("ERROR recreating the group!");
                return;
            }

            _logWriter.WriteLine("Group created: '" + restoredGroup.Name + " (" + restoredGroup.Id + ")'");
        }

        /// <summary>
        /// Second pass for read-only family-instance parameters queued by setRevitParameter. For
        /// each record it opens the top-level instance's family for editing, finds family
        /// parameters whose associated parameter is the queued one on a nested instance with the
        /// same symbol, size and relative position, and sets the same-named parameter on the
        /// top-level instance. A write is kept only if the queued parameter then shows the wanted
        /// value; otherwise it is rolled back and the next candidate tried.
        /// </summary>
        public void handleDelayedFamilyInstanceParameters(ref ErrorFlags errorFlags)
        {
            if (!hasDelayedFamilyInstanceProperties())
            {
                return;
            }
            // The count from earlier writes is discarded here; successes in this pass go to
            // propAssociatedParamsWritten.
            this.propParamsWritten = 0;
            foreach (Autodesk.Revit.DB.Document doc in _delayedFamilyInstanceParams.Keys)
            {
                // The outer group holds every write for this document; it is rolled back if any
                // write throws.
                using (Autodesk.Revit.DB.TransactionGroup transactionGroup = new Autodesk.Revit.DB.TransactionGroup(doc))
                {
                    transactionGroup.Start("DESITE plugin: Parameter Sync. Nested Families");
                    // Reused across records and cleared at the start of each.
                    HashSet<Autodesk.Revit.DB.FamilyParameter> associatedFamilyParams = new HashSet<Autodesk.Revit.DB.FamilyParameter>();
                    foreach (FamilyInstanceParameterRecord fpr in _delayedFamilyInstanceParams[doc])
                    {
                        // Reset associatedFamilyParams
                        associatedFamilyParams.Clear();
                        // Set values for isNotInValueList()
                        double dval = 0.0;
                        int ival = 0;
                        string sval = "";
                        // Only the converter matching the spec runs; the other two values keep
                        // their defaults and are neither compared nor written.
                        if (fpr.tr.typeRevitIsDouble())
                        {
                            dval = valueToDouble(fpr.pvalue, fpr.tr, fpr.ptype, ref errorFlags);
                        }
                        if (fpr.tr.typeRevitIsInteger())
                        {
                            ival = valueToInteger(fpr.pvalue, fpr.tr, fpr.ptype, ref errorFlags);
                        }
                        if (fpr.tr.typeRevitIsString())
                        {
                            sval = valueToString(fpr.pvalue, fpr.tr, fpr.ptype, ref errorFlags);
                        }
                        // A parameter already holding the value, for example one changed through
                        // an earlier record's associated parameter, needs no write.
                        if (parameterHasValue(fpr.tr, fpr.param, dval, ival, sval))
                        {
                            this._logWriter.WriteLine("SKIPPING: '" + fpr.tr.nameRevit + "', value '" + fpr.pvalue + "' NOT written to element '" +
                                    fpr.fInst.Name + " (" + fpr.fInst.Id + ")' - value is up to date");
                            continue;
                        }

                        // Element is a Component Family Instance (or a child thereof)
                        Autodesk.Revit.DB.FamilyInstance parentInstance = fpr.fInst;
                        // Climbs SuperComponent links to the outermost family instance; for an
                        // instance that is not nested, parentInstance stays the queued instance
                        // itself.
                        Autodesk.Revit.DB.FamilyInstance grandParentInstance = parentInstance.SuperComponent as Autodesk.Revit.DB.FamilyInstance;
                        // test how deep we are in the chain
                        while (grandParentInstance != null)
                        {
                            parentInstance = grandParentInstance;
                            grandParentInstance = parentInstance.SuperComponent as Autodesk.Revit.DB.FamilyInstance;
                        }
                        // Both variables now name the top-level instance; its family is the one
                        // opened and its parameters receive the write.
                        grandParentInstance = parentInstance;

                        // A family that Revit marks as not editable cannot be opened with
                        // EditFamily, so the record is skipped without an error flag.
                        if (!grandParentInstance.Symbol.Family.IsEditable)
                        {
                            this._logWriter.WriteLine("SKIPPING: '" + fpr.tr.nameRevit + "', value '" + fpr.pvalue + "' NOT written to element '" +
                                fpr.fInst.Name + " (" + fpr.fInst.Id + ")' - Family is not editable");
                            continue;
                        }

                        // Opens a separate family document; it is closed without saving after the
                        // record, so the family definition itself is not changed.
                        Autodesk.Revit.DB.Document familyDoc = doc.EditFamily(grandParentInstance.Symbol.Family);
                        Autodesk.Revit.DB.FamilyManager FM = familyDoc.FamilyManager;
                        foreach (Autodesk.Revit.DB.FamilyParameter fp in FM.Parameters)
                        {
                            foreach (Autodesk.Revit.DB.Parameter ap in fp.AssociatedParameters)
                            {
                                // Matching ids alone can hit parameters of several nested
                                // instances, so the checks below narrow the candidate to the
                                // nested instance that corresponds to fpr.fInst.
                                if (fpr.param.Id == ap.Id)
                                {
                                    // if connected family parameters are coming from nested families of same type as current family a crash will occur!
                                    // same gr.Name = same symbol instance
                                    if (ap.Element is Autodesk.Revit.DB.FamilyInstance associatedInstance && 
                                        fpr.fInst.Symbol.Name == associatedInstance.Symbol.Name)
                                    {
                                        // same type of families can contain nested structures of different size.
                                        // exclude such cases based on comapring local and remote bounidng boxes
                                        Autodesk.Revit.DB.BoundingBoxXYZ bbxyz = fpr.fInst.Symbol.get_BoundingBox(null);
                                        Autodesk.Revit.DB.BoundingBoxXYZ bbxyzToo = associatedInstance.Symbol.get_BoundingBox(null);
                                        // Equal symbol bounding boxes rule out same-named types of
                                        // different size.
                                        if (bbxyz.Min.IsAlmostEqualTo(bbxyzToo.Min) && bbxyz.Max.IsAlmostEqualTo(bbxyzToo.Max))
                                        {
                                            // Position test: the nested instance's insertion point
                                            // relative to the minimum corner of its parent's
                                            // bounding box in the project must equal the
                                            // associated instance's point relative to the minimum
                                            // corner of the top family symbol's bounding box.
                                            // Example: points (3,1,0) and (1,1,0) against minima
                                            // (2,0,0) and (0,0,0) both give (1,1,0) and match.
                                            Autodesk.Revit.DB.XYZ ptHere = (fpr.fInst.Location as Autodesk.Revit.DB.LocationPoint).Point;
                                            Autodesk.Revit.DB.XYZ ptDiffHere = fpr.fInst.SuperComponent.get_BoundingBox(null).Min;
                                            Autodesk.Revit.DB.XYZ vecHere = ptHere.Subtract(ptDiffHere);

                                            Autodesk.Revit.DB.XYZ ptThere = (associatedInstance.Location as Autodesk.Revit.DB.LocationPoint).Point;
                                            Autodesk.Revit.DB.XYZ ptDiffThere = grandParentInstance.Symbol.get_BoundingBox(null).Min;
                                            Autodesk.Revit.DB.XYZ vecThere = ptThere.Subtract(ptDiffThere);

                                            if (vecHere.IsAlmostEqualTo(vecThere))
                                            {
                                                // For some reason associatedFamilyParameter can be part of list multiple times! Those entries don't seem to be in the ac.Parameters list!
                                                // although ac is in AssociatingElements, set() would fail
                                                if (!associatedFamilyParams.Contains(fp))
                                                {
                                                    associatedFamilyParams.Add(fp);
                                                }                                                
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // No candidate survived the checks, so the value cannot be reached and the
                        // readOnly flag is set.
                        if (associatedFamilyParams.Count == 0)
                        {
                            this._logWriter.WriteLine("ERROR: '" + fpr.tr.nameRevit + "', value '" + fpr.pvalue + "' NOT written to element '" +
                                    fpr.fInst.Name + " (" + fpr.fInst.Id + ")' - Read-Only and no associated Family Parameter found!");
                            errorFlags.readOnly = true;
                        }
                        else
                        {
                            bool success = false;
                            // Position of the current candidate, shown in the log as [k/n]; it
                            // advances only after a write that did not reach the queued parameter
                            // and on the success line.
                            int index = 1;
                            foreach (Autodesk.Revit.DB.FamilyParameter fp in associatedFamilyParams)
                            {
                                // The family parameter's name is looked up on the top-level
                                // instance; more than one hit is ambiguous and skipped.
                                IList<Autodesk.Revit.DB.Parameter> paramList = parentInstance.GetParameters(fp.Definition.Name);
                                if (paramList.Count > 1)
                                {
                                    this._logWriter.WriteLine("ERROR: '" + fpr.tr.nameRevit + "' on element '" +
                                    fpr.fInst.Name + " (" + fpr.fInst.Id + ")' is ambiguous!");
                                    continue;
                                }
                                // A type parameter has no parameter of that name on the top-level
                                // instance; nothing is written through it.
                                if (paramList.Count == 0)
                                {
                                    continue;
                                }
                                Autodesk.Revit.DB.Parameter newParam = paramList.First<Autodesk.Revit.DB.Parameter>();
                                // Each candidate gets its own group inside the per-document group
                                // so a write that does not take effect can be undone alone.
                                using (Autodesk.Revit.DB.TransactionGroup tGroup = new Autodesk.Revit.DB.TransactionGroup(doc))
                                {
                                    tGroup.Start("nested transaction group");
                                    using (Autodesk.Revit.DB.Transaction tCommit = new Autodesk.Revit.DB.Transaction(doc))
                                    {
                                        try
                                        {
                                            // Only double, integer and string specs are written
                                            // here; other specs leave success false and are rolled
                                            // back.
                                            tCommit.Start("Assigned Parameter Transaction");
                                            // test if value is writable
                                            if (fpr.tr.typeRevitIsDouble())
                                            {
                                                success = newParam.Set(dval);
                                            }
                                            if (fpr.tr.typeRevitIsInteger())
                                            {
                                                success = newParam.Set(ival);
                                            }
                                            if (fpr.tr.typeRevitIsString())
                                            {
                                                success = newParam.Set(sval);
                                            }

                                            // Rejected Set: undo the transaction and its group and
                                            // try the next candidate.
                                            if (!success)
                                            {
                                                tCommit.RollBack();
                                                tGroup.RollBack();
                                                continue;
                                            }
                                            // Committing lets Revit regenerate, so the nested
                                            // instance's parameter reflects the new value before
                                            // it is checked.
                                            tCommit.Commit();
                                            // generate TransactionStatus.RolledBack by checking against value set
                                            if (parameterHasValue(fpr.tr, fpr.param, dval, ival, sval))
                                            {
                                                // Keeps the write and stops trying further
                                                // candidates for this record.
                                                tGroup.Commit();

                                                success = true;
                                                propAssociatedParamsWritten += 1;
                                                _logWriter.WriteLine("Associated Parameter written: '" + newParam.Definition.Name + "', value '" +
                                                fpr.pvalue + "' written to element '" + parentInstance.Name + " (" + parentInstance.Id + ")' as proxy for '" + 
                                                fpr.param.Definition.Name + "' on element '" + fpr.fInst.Name + " (" + fpr.fInst.Id + ")' [" +
                                                index++.ToString() + "/" + associatedFamilyParams.Count + "]");
                                                break;
                                            }
                                            // The write was accepted but did not reach the queued
                                            // parameter; undo it and try the next candidate.
                                            tGroup.RollBack();
                                            success = false;
                                            ++index;
                                        }
                                        catch
                                        {
                                            // Any exception from a write undoes every change made
                                            // for this document and propagates to the caller.
                                            transactionGroup.RollBack();
                                            throw;
                                        }
                                    }
                                }
                            }
                            // Raised when no candidate produced the value, including when every
                            // candidate was skipped as ambiguous or missing.
                            if (!success)
                            {
                                errorFlags.readOnly = true;
                                this._logWriter.WriteLine("WARNING: '" + fpr.tr.nameRevit + "', value '" + fpr.pvalue + "' NOT written to element '" +
                                        fpr.fInst.Name + " (" + fpr.fInst.Id + ")' - Read-Only and no matching associated Family Parameter found!");
                            }
                        }
                        // Closed without saving on every path through the record that reached
                        // EditFamily and did not throw.
                        familyDoc.Close(false);
                    }
                    // Merges the committed writes of this document into a single undo entry.
                    transactionGroup.Assimilate();
                }
            }
        }

        /// <summary>
        /// Compares the parameter's current value with the converted one: doubles within the
        /// tolerance of Utility.almostEqual, integers and strings exactly; specs of any other
        /// storage return false, so such records are never skipped as up to date.
        /// </summary>
        static bool parameterHasValue(TypeRecord tr, Autodesk.Revit.DB.Parameter p, double dval, int ival, string sval)
        {
            if (tr.typeRevitIsDouble())
            {
                return Utility.almostEqual(p.AsDouble(), dval);
            }
            if (tr.typeRevitIsInteger())
            {
                return p.AsInteger() == ival;
            }
            if (tr.typeRevitIsString())
            {
                return p.AsString() == sval;
            }
            return false;
        }

        /// <summary>
        /// Diagnostic view: for a family instance with an editable top-level family, lists which of
        /// the instance's parameters are associated with which family parameters, and whether the
        /// associated element has the same symbol name and symbol bounding box, then shows the list
        /// in a task dialog. Other elements and non-editable families return without a dialog.
        /// </summary>
        public static void showAssociatedParameters(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element elem)
        {
            if (elem is not Autodesk.Revit.DB.FamilyInstance)
            {
                return;
            }
            Autodesk.Revit.DB.FamilyInstance instance = elem as Autodesk.Revit.DB.FamilyInstance;

            // test if we are in the chain
            Autodesk.Revit.DB.FamilyInstance parentInstance = elem as Autodesk.Revit.DB.FamilyInstance;
            // Same SuperComponent climb as the delayed pass: parentInstance ends as the outermost
            // instance.
            Autodesk.Revit.DB.FamilyInstance grandParentInstance = parentInstance.SuperComponent as Autodesk.Revit.DB.FamilyInstance;
            while (grandParentInstance != null)
            {
                parentInstance = grandParentInstance;
                grandParentInstance = parentInstance.SuperComponent as Autodesk.Revit.DB.FamilyInstance;
            }
            if (parentInstance.Symbol.Family.IsEditable == false)
            {
                return;
            }
            Autodesk.Revit.DB.Document docFam = doc.EditFamily(parentInstance.Symbol.Family);
            Autodesk.Revit.DB.FamilyManager fm = docFam.FamilyManager;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Checks every parameter of elem against every associated parameter of every family
            // parameter, matching by parameter id.
            foreach (Autodesk.Revit.DB.Parameter parameter in elem.GetOrderedParameters())
            {
                foreach (Autodesk.Revit.DB.FamilyParameter familyParameter in fm.Parameters)
                {
                    foreach (Autodesk.Revit.DB.Parameter assocParam in familyParameter.AssociatedParameters)
                    {
                        if (parameter.Id == assocParam.Id)
                        {
                            // The id value is cast to BuiltInParameter so built-in ids print by
                            // enum name; a value outside the enum prints as a number.
                            sb.AppendLine("'" + assocParam.Definition.Name + "(" + (Autodesk.Revit.DB.BuiltInParameter)Utility.getValue(assocParam.Id) + ")' <-> '" +
                                familyParameter.Definition.Name + "(" + Utility.getValue(familyParameter.Id) + ")'");
                            sb.AppendLine("on Element: " + assocParam.Element.Id);
                            string nameMatch = "No";
                            string posMatch = "No";

                            // A parameter of a family element that is no instance, such as a solid
                            // form, matches neither by symbol name nor by bounding box.
                            Autodesk.Revit.DB.FamilyInstance associatedInstance = assocParam.Element as Autodesk.Revit.DB.FamilyInstance;
                            if (associatedInstance != null && instance.Symbol.Name == associatedInstance.Symbol.Name)
                            {
                                nameMatch = instance.Symbol.Name;
                            }
                            sb.AppendLine("Symbol Name identical: " + nameMatch);
                            
                            Autodesk.Revit.DB.BoundingBoxXYZ bbxyz = instance.Symbol.get_BoundingBox(null);
                            Autodesk.Revit.DB.BoundingBoxXYZ bbxyzToo = associatedInstance?.Symbol.get_BoundingBox(null);
                            // Without an associated instance bbxyzToo is null; the null check
                            // comes first in the condition, so it is not dereferenced.
                            if (associatedInstance != null && bbxyz.Min.IsAlmostEqualTo(bbxyzToo.Min) && bbxyz.Max.IsAlmostEqualTo(bbxyzToo.Max))
                            {
                                posMatch ="Yes";
                            }
                            sb.AppendLine("Symbol BB identical: " + posMatch);
                        }

                    }
                }
            }
            // The family document is closed unsaved before the dialog is shown.
            docFam.Close(false);
            Autodesk.Revit.UI.TaskDialog dia = new Autodesk.Revit.UI.TaskDialog("Parameter associations");
            dia.MainContent = sb.ToString();
            dia.TitleAutoPrefix = false;
            dia.Show();
        }
    }
}
