/*
 * Resolves XML material ids to Revit materials, creating a material only when no existing one
 * carries the matching cpID parameter. The constructor indexes the XML material nodes by mapped
 * id, caches existing Revit materials by their cpID value, and records every existing material
 * name in lowercase. On a cache miss, getOrCreateMaterialByCpID creates a uniquely named material,
 * copies color, shininess and transparency from the node, tags it with its cpID and caches the new
 * id.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DesiteRevitPlugin;
using RevitSyncProp;
using System.Xml;
using System.Globalization;

namespace RevitGeometryImport
{
    public class MaterialCreator
    {
        /// <summary>
        /// Keyed by cpID and grows with each material created, so repeated requests for one cpID
        /// reuse one material.
        /// </summary>
        private Dictionary<string, ElementId> _materialsDict;
        private Dictionary<string, XmlNode> _materialNodesDict;
        /// <summary>
        /// Lowercased so the uniqueness check ignores case; it also covers materials that have no
        /// cpID.
        /// </summary>
        private HashSet<string> _usedNames;
        private DataType _dataType = DataType.String;
        private ErrorFlags _errorFlags = new ErrorFlags();

        private int _createdCounter;

        public MaterialCreator(Document doc, XmlDocument xmlDoc, Dictionary<string, string> idMappingDict)
        {
            //init material nodes
            _materialNodesDict = new Dictionary<string, XmlNode>();
            foreach (XmlNode matNode in xmlDoc.GetElementsByTagName("material"))
            {
                // Throws if an ID attribute has no entry in idMappingDict, or if two nodes map to
                // the same key.
                _materialNodesDict.Add(idMappingDict[matNode.Attributes["ID"].Value], matNode);
            }

            //read all materials from revit
            _materialsDict = new Dictionary<string, ElementId>();
            initMaterialsDict(doc);

            //init used names (extra dict for material creation influences the materials dict)
            _usedNames = new HashSet<string>();
            foreach (var mat in new FilteredElementCollector(doc).WherePasses(new ElementClassFilter(typeof(Material))))
            {
                _usedNames.Add(mat.Name.ToLower());
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when cpId is neither cached nor among the XML material
        /// nodes.
        /// </summary>
        public ElementId getOrCreateMaterialByCpID(Document doc, string cpId, RevitParamHandler paramHandler)
        {
            if (_materialsDict.ContainsKey(cpId))
            {
                return _materialsDict[cpId];
            }

            var matId = createMaterialFromCpixmlNode(doc, _materialNodesDict[cpId], paramHandler, cpId);
            _materialsDict.Add(cpId, matId);
            return matId;
        }

        private ElementId createMaterialFromCpixmlNode(Document doc, XmlNode materialNode, RevitParamHandler paramHandler, string cpId)
        {
            var name = materialNode.Attributes["name"].Value;
            name = Utility.makeValidName(name);

            //rename if name already exists
            if (_usedNames.Contains(name.ToLower()))
            {
                // The loop rechecks the base name first, so the first candidate tried is name_1;
                // e.g. with wall and wall_1 taken, Wall becomes Wall_2.
                var index = 1;
                string newName = name;
                while (_usedNames.Contains(newName.ToLower()))
                {
                    newName = name + "_" + index.ToString();
                    index++;
                }
                name = newName;
            }

            ElementId newMatElementId = Material.Create(doc, name);
            // Counted before the element is checked, so the count includes a material whose lookup
            // fails below.
            _createdCounter++;
            if (doc.GetElement(newMatElementId) is not Material mat)
            {
                return null;
            }
            // Registered so later creations in the same run avoid this name too.
            _usedNames.Add(name.ToLower());

            // Children with other names are ignored; a repeated child overwrites the earlier
            // value.
            foreach (XmlNode node in materialNode)
            {
                CultureInfo culture = CultureInfo.InvariantCulture;
                if (node.Name == "diff")
                {
                    int r = 255; int.TryParse(node.Attributes["r"].Value, out r);
                    int g = 255; int.TryParse(node.Attributes["g"].Value, out g);
                    int b = 255; int.TryParse(node.Attributes["b"].Value, out b);
                    Color c = new Color((byte)r, (byte)g, (byte)b);
                    mat.Color = c;
                }
                else if (node.Name == "shin")
                {
                    // Scaled by 128 and truncated, e.g. 0.5 gives 64; text that does not parse
                    // under the invariant culture throws FormatException.
                    double shininess = double.Parse(node.Attributes["v"].Value, culture);
                    shininess *= 128;
                    mat.Shininess = (int)shininess;
                }
                else if (node.Name == "trans")
                {
                    // Scaled to a percentage and truncated, e.g. 0.25 gives 25.
                    double transparency = double.Parse(node.Attributes["v"].Value, culture);
                    transparency *= 100;
                    mat.Transparency = (int)transparency;
                }
            }
            // Writing cpId into the cpID text parameter lets initMaterialsDict find this material
            // when a later instance is constructed, so it is reused rather than recreated.
            PropertyRecord cpIDRecord = new PropertyRecord(cpId);
            paramHandler.setRevitParameter(doc, mat, cpIDRecord.tr, cpIDRecord.value, _dataType, true, ref _errorFlags);

            return newMatElementId;
        }

        private void initMaterialsDict(Document doc)
        {
            FilteredElementCollector col = new FilteredElementCollector(doc);
            col.WherePasses(new ElementClassFilter(typeof(Material)));
            foreach (Element mat in col)
            {
                // Reads the parameter that createMaterialFromCpixmlNode writes; materials lacking
                // it or its value stay out of the cache.
                var param = mat.LookupParameter("cpID");
                // A material the user duplicated carries the same cpID; the first one found is kept.
                if (param != null && param.HasValue && !_materialsDict.ContainsKey(param.AsString()))
                {
                    _materialsDict.Add(param.AsString(), mat.Id);
                }
            }
        }

        /// <summary>
        /// Counts Material.Create calls made by this instance; reused materials are not counted.
        /// </summary>
        public int countCreatedMaterials()
        {
            return _createdCounter;
        }
    }
}
