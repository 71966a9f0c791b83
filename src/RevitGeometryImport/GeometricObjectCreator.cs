/*
 * Turns one CPIXML data3D node into a Revit DirectShape of the Generic Model category.
 * createObjectFromCpixmlNode first reads the node's "p" children into the shared _verticesList,
 * converting them from metres to feet. It then picks the node that holds the triangles, which is a
 * single "solid" child or the data3D itself. It tries the BRepBuilder path and falls back to
 * TessellatedShapeBuilder when that path returns null or throws. Both paths resolve the p1..p3
 * indices of each "t" node against _verticesList, so the list must be filled first, and counters
 * in _stats record which path built each object or why it was skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;

// Revit Imports
using Autodesk.Revit.DB;

namespace RevitGeometryImport
{
    public class GeometricObjectCreator
    {
        /// <summary>
        /// Vertices of the object being imported, in file order; the p1..p3 attributes of each
        /// triangle index into this list. It is cleared for every object, so it only holds valid
        /// data during one createObjectFromCpixmlNode call.
        /// </summary>
        private List<XYZ> _verticesList;
        /// <summary>
        /// Maps an undirected edge key "low|high" of vertex indices to the BRepBuilder edge already
        /// created for it, so the second triangle using that edge adds a reversed coedge instead of
        /// a new edge.
        /// </summary>
        private Dictionary<string, BRepBuilderGeometryId> _edgesDict;
        private DesiteRevitPlugin.LogWriter _logWriter;
        /// <summary>
        /// One counter set for the whole import, read back through getImportStatistics for the
        /// summary dialog.
        /// </summary>
        private ImportStatistics _stats;

        public GeometricObjectCreator(DesiteRevitPlugin.LogWriter logWriter)
        {
            _logWriter = logWriter;
            _verticesList = new List<XYZ>();
            _edgesDict = new Dictionary<string, BRepBuilderGeometryId>();
            _stats = new ImportStatistics();
        }


        /// <summary>
        /// Returns the id of the new DirectShape. It returns null when the node has no triangles,
        /// when it has more than one solid, or when both builders fail.
        /// </summary>
        public ElementId createObjectFromCpixmlNode(Document doc, XmlDocument xmlDoc, XmlNode data3d, string id, string name, ElementId materialId)
        {
            // This is a plain text test on the inner XML, so a "t" element at any depth counts as
            // geometry.
            if (!data3d.InnerXml.Contains("<t "))
            {
                // Skip no-geometry elements which are parts of recipes
                _stats.skipped.noTriangles++;
                return null;
            }

            // Insert into vertices list
            _verticesList.Clear();

            ElementId createdElementId = null;
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            var data3dChildren = data3d.ChildNodes;
            foreach (XmlNode child in data3dChildren)
            {
                if (child.Name == "p")
                {
                    // Parsing uses the invariant culture so "1.5" reads the same on every locale,
                    // and each coordinate is converted from metres to Revit's internal feet.
                    double x = DesiteRevitPlugin.Utility.toFeet(double.Parse(child.Attributes["x"].Value, culture), "m");
                    double y = double.Parse(child.Attributes["y"].Value, culture);
                    y = DesiteRevitPlugin.Utility.toFeet(y, "m");
                    double z = double.Parse(child.Attributes["z"].Value, culture);
                    z = DesiteRevitPlugin.Utility.toFeet(z, "m");
                    XYZ v = new XYZ(x, y, z);
                    _verticesList.Add(v);
                }
            }

            // Second pass over the same children: one "solid" child becomes the start node for
            // triangle collection, and with no solid the data3D node itself is used.
            bool hadSolidOnceAlready = false;
            bool skipData3d = false;
            XmlNode data3dCurrentNode = data3d;
            foreach (XmlNode child in data3dChildren)
            {
                if (child.Name == "solid")
                {
                    if (hadSolidOnceAlready)
                    {
                        skipData3d = true;
                        break;
                    }
                    else
                    {
                        hadSolidOnceAlready = true;
                        data3dCurrentNode = child;
                    }
                }
            }

            if (skipData3d)
            {
                // There something wrong with this data3d node, having two solids inside
                // In this case, just skip this node and count it as an error
                _stats.skipped.error++;
                hadSolidOnceAlready = false;
                data3dCurrentNode = data3d;
            }
            else
            {
                try
                {
                    // The BRep attempt is made as an open shell, so the triangles need not close
                    // into a volume.
                    createdElementId = createBrepShape(doc, data3dCurrentNode, id, name, false, materialId);

                    // Null here means a node had more than 10000 direct triangles or the builder
                    // produced no result; both cases go to the mesh fallback.
                    if (createdElementId == null)
                    {
                        createdElementId = createObjectAsTesselatedShapeFallback(doc, data3dCurrentNode, id, name, false, materialId);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the BRep path, including a failed SetShape whose element
                    // was already deleted, is logged before the mesh fallback runs.
                    _logWriter.WriteLine(e.ToString());
                    createdElementId = createObjectAsTesselatedShapeFallback(doc, data3dCurrentNode, id, name, false, materialId);
                }
            }

            return createdElementId;            
        }


        /// <summary>
        /// Wraps createTessellatedShape: on failure it logs the exception, counts the object as an
        /// error and returns null, so the caller never sees an exception from this path.
        /// </summary>
        private ElementId createObjectAsTesselatedShapeFallback(Document doc, XmlNode startNode, string id, string name, bool solid, ElementId materialId)
        {
            ElementId result = null;
            _logWriter.WriteLine("WARNING: Failed to create the object with BRepBuilder, falling back to TesselatedShape");
            try
            {
                result = createTessellatedShape(doc, startNode, id, name, false, materialId);
            }
            catch (Exception e)
            {
                _logWriter.WriteLine("ERROR: TessellatedShapeBuilder cannot create this object, giving up and skipping object! " + e.ToString());
                _stats.skipped.error++;
            }
            return result;
        }

        private ElementId createBrepShape(Document doc, XmlNode objectNode, string id, string name, bool solid, ElementId materialId)
        {
            // Edge ids belong to one BRepBuilder, so entries from a previous object must not be
            // reused here.
            _edgesDict.Clear();
            BRepBuilder brepBuilder;
            if (solid)
            {
                brepBuilder = new BRepBuilder(BRepType.Solid);
            }
            else
            {
                brepBuilder = new BRepBuilder(BRepType.OpenShell);
            }

            // Add faces
            if (!handleTrianglesRecursively(objectNode, brepBuilder, materialId, solid, false))
            {
                return null;
            }
            // Finish is called only after all faces are added; if no result is available the
            // method returns null and the caller tries the mesh path.
            brepBuilder.Finish();

            if (!brepBuilder.IsResultAvailable())
            {
                return null;
            }
            
            // The element is created only once the builder has a usable result.
            var directShape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            // An element whose shape can't be set is removed again before the mesh fallback
            // creates the object anew.
            try
            {
                directShape.SetShape(brepBuilder);
            }
            catch
            {
                doc.Delete(directShape.Id);
                throw;
            }
            // ApplicationDataId stores the id passed in, which ImportCPIXML supplies as the
            // object's CP id.
            directShape.ApplicationId = "DESITE Revit Plugin";
            directShape.ApplicationDataId = id;
            directShape.Name = assertValidRevitObjectName(name);
            if (solid)
            {
                _stats.solidBrep++;
            }
            else
            {
                _stats.openBrep++;
            }
            return directShape.Id;
        }


        /// <summary>
        /// Direct "t" children of a node are added as faces first, then every other child except
        /// "p" is walked recursively. A false result aborts the whole object, for example when any
        /// single node has more than 10000 direct triangles; the limit is per node, so two child
        /// nodes with 6000 triangles each pass.
        /// </summary>
        private bool handleTrianglesRecursively(XmlNode currentNode, BRepBuilder brepBuilder, ElementId matId, bool solid, bool insidePlanarFace = false)
        {
            // For open shells the edge map is reset at every node visited, so coedges are shared
            // only among triangles of the same node.
            if (!solid)
            {
                _edgesDict.Clear();
            }
            
            var triNodes = new List<XmlNode>();
            var nonTriNodes = new List<XmlNode>();
            
            foreach (XmlNode node in currentNode.ChildNodes)
            {
                if (node.Name == "p")
                {
                    // we don't need the p's beyond this stage, ignoring..
                }
                else if (node.Name == "t")
                {
                    triNodes.Add(node);
                }
                else
                {
                    nonTriNodes.Add(node);
                }
            }

            // Actual strange error with incredible amount of triangles, skip that object altogether
            if (triNodes.Count > 10000)
            {
                return false;
            }

            foreach (XmlNode triNode in triNodes)
            {
                handleTriangle(triNode, brepBuilder, matId);
            }

            foreach (XmlNode node in nonTriNodes)
            {
                bool planarFace = false;
                if (node.Name == "face" 
                    && node.Attributes["shape"] != null 
                    && node.Attributes["shape"].Value == "Planar")
                {
                    planarFace = true;
                }

                if (!handleTrianglesRecursively(node, brepBuilder, matId, solid, planarFace))
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Each triangle becomes its own planar face with a single loop of three coedges in the
        /// order p1→p2→p3→p1.
        /// </summary>
        private void handleTriangle(XmlNode t, BRepBuilder brepBuilder, ElementId matId)
        {
            int p1 = int.Parse(t.Attributes["p1"].Value);
            int p2 = int.Parse(t.Attributes["p2"].Value);
            int p3 = int.Parse(t.Attributes["p3"].Value);

            // The plane normal follows the vertex order, so the triangle's winding decides which
            // side the face points to.
            var facePlane = getPlaneOfTriangle(_verticesList[p1], _verticesList[p2], _verticesList[p3]);
            var faceId = brepBuilder.AddFace(BRepBuilderSurfaceGeometry.Create(facePlane, null), false);

            var loopId = brepBuilder.AddLoop(faceId);
            handleEdge(p1, p2, brepBuilder, loopId);
            handleEdge(p2, p3, brepBuilder, loopId);
            handleEdge(p3, p1, brepBuilder, loopId);
            brepBuilder.FinishLoop(loopId);

            brepBuilder.FinishFace(faceId);

            // The material is applied per face, after the face is finished.
            if (matId != null)
            {
                brepBuilder.SetFaceMaterialId(faceId, matId);
            }
        }


        /// <summary>
        /// The key orders the two indices, so (7,3) and (3,7) both give "3|7". The first triangle
        /// using the edge creates it from p1 to p2 and adds it forward. A neighbour that walks the
        /// same edge later gets a coedge with reversed set to true, which links the two faces along
        /// that edge.
        /// </summary>
        private void handleEdge(int p1, int p2, BRepBuilder brepBuilder, BRepBuilderGeometryId loopId)
        {
            string edgeKey;
            if (p1 < p2)
            {
                edgeKey = p1.ToString() + "|" + p2.ToString();
            }
            else
            {
                edgeKey = p2.ToString() + "|" + p1.ToString();
            }

            if (_edgesDict.ContainsKey(edgeKey))
            {
                brepBuilder.AddCoEdge(loopId, _edgesDict[edgeKey], true);
            }
            else
            {
                var edgeId = brepBuilder.AddEdge(BRepBuilderEdgeGeometry.Create(_verticesList[p1], _verticesList[p2]));
                _edgesDict.Add(edgeKey, edgeId);
                brepBuilder.AddCoEdge(loopId, edgeId, false);
            }
        }


        /// <summary>
        /// The normal is (p2−p1)×(p3−p1) scaled to unit length. For example, p1=(0,0,0), p2=(1,0,0)
        /// and p3=(0,1,0) give (0,0,1), with the plane's origin at p1.
        /// </summary>
        private static Plane getPlaneOfTriangle(XYZ p1, XYZ p2, XYZ p3)
        {
            XYZ v1 = p2 - p1;
            XYZ v2 = p3 - p1;
            XYZ faceNormal = v1.CrossProduct(v2);
            Plane facePlane = Plane.CreateByNormalAndOrigin(faceNormal / faceNormal.GetLength(), p1);
            return facePlane;
        }


        /// <summary>
        /// Builds one connected face set from every triangle found at any depth below the node,
        /// then assigns the built geometry to a new DirectShape. Exceptions from Build or SetShape
        /// propagate to createObjectAsTesselatedShapeFallback.
        /// </summary>
        private ElementId createTessellatedShape(Document doc, XmlNode objectNode, string id, string name, bool solid, ElementId materialId)
        {
            TessellatedShapeBuilder builder = new TessellatedShapeBuilder();
            builder.OpenConnectedFaceSet(solid);

            // This overload has neither the 10000-triangle limit nor the edge map, since
            // TessellatedShapeBuilder takes plain vertex triples.
            handleTrianglesRecursively(objectNode, builder, materialId);

            builder.CloseConnectedFaceSet();

            if (solid)
            {
                builder.Target = TessellatedShapeBuilderTarget.Solid;
            }

            builder.Build();
            TessellatedShapeBuilderResult result = builder.GetBuildResult();

            DirectShape ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = "DESITE Revit Plugin";
            ds.ApplicationDataId = id;
            ds.Name = assertValidRevitObjectName(name);

            // The build result's geometry objects become the element's shape, and the open or
            // solid counter is raised afterwards.
            ds.SetShape(result.GetGeometricalObjects());
            if (solid)
            {
                _stats.solidTess++;
            }
            else
            {
                _stats.openTess++;
            }

            
            return ds.Id;
        }


        /// <summary>
        /// Depth-first walk: each "t" node becomes one TessellatedFace from its three indexed
        /// vertices, and any other node has its children visited.
        /// </summary>
        private void handleTrianglesRecursively(XmlNode possiblyT, TessellatedShapeBuilder tsBuilder, ElementId matId)
        {
            if (possiblyT.Name == "t")
            {
                var points = new List<XYZ>(3);
                points.Add(_verticesList[int.Parse(possiblyT.Attributes["p1"].Value)]);
                points.Add(_verticesList[int.Parse(possiblyT.Attributes["p2"].Value)]);
                points.Add(_verticesList[int.Parse(possiblyT.Attributes["p3"].Value)]);
                TessellatedFace newTFace = new TessellatedFace(points, matId);
                tsBuilder.AddFace(newTFace);
            }
            else
            {
                foreach (XmlNode child in possiblyT.ChildNodes)
                {
                    handleTrianglesRecursively(child, tsBuilder, matId);
                }
            }
        }


        /// <summary>
        /// Returns the name unchanged when Revit accepts it; otherwise it returns the result of
        /// makeValidName and logs both the old and the new name.
        /// </summary>
        private string assertValidRevitObjectName(string name)
        {
            if (!NamingUtils.IsValidName(name))
            {
                string oldName = name;
                name = DesiteRevitPlugin.Utility.makeValidName(name);
                _logWriter.WriteLine("   WARNING: '" + oldName + "' is not a valid Revit Object name, replacing by '" + name + "'");
            }
            return name;
        }


        /// <summary>
        /// Returns the live counter object, so increments the caller makes on it also appear in the
        /// summary.
        /// </summary>
        public ImportStatistics getImportStatistics()
        {
            return _stats;
        }
    }
}
