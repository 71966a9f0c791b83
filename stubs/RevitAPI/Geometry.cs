// Stands in for Revit's API (Autodesk.Revit.DB): points, planes, locations, the BRep and
// tessellated shape builders and DirectShape, with the checks that decide whether a shape builds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

        public XYZ Subtract(XYZ other) => new XYZ(X - other.X, Y - other.Y, Z - other.Z);

        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

        public bool IsAlmostEqualTo(XYZ other) => Subtract(other).GetLength() < 1e-9;

        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);

        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);

        public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;

        public XYZ Max { get; set; } = XYZ.Zero;
    }

    public class Location { }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point) { Point = point; }

        public XYZ Point { get; }
    }

    public class Curve
    {
        readonly XYZ[] _ends;

        internal Curve(XYZ start, XYZ end) { _ends = new[] { start, end }; }

        public XYZ GetEndPoint(int index) => _ends[index];
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(Curve curve) { Curve = curve; }

        public Curve Curve { get; }
    }

    public class Plane
    {
        Plane(XYZ normal, XYZ origin)
        {
            Normal = normal;
            Origin = origin;
        }

        public XYZ Normal { get; }

        public XYZ Origin { get; }

        /// <summary>
        /// The normal must be of unit length; a zero or NaN normal is refused.
        /// </summary>
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (!(Math.Abs(normal.GetLength() - 1) < 1e-9))
                throw new Exceptions.ArgumentsInconsistentException("The normal " + normal + " is not of unit length.");
            return new Plane(normal, origin);
        }
    }

    public class GeometryObject
    {
        internal GeometryObject(string kind, int faceCount, IEnumerable<ElementId> materialIds)
        {
            this.kind = kind;
            this.faceCount = faceCount;
            this.materialIds = materialIds.Where(m => m != null && m != ElementId.InvalidElementId).Distinct().ToList();
        }

        internal readonly string kind;
        internal readonly int faceCount;
        internal readonly List<ElementId> materialIds;
    }

    public enum BRepType
    {
        OpenShell = 0,
        Solid
    }

    public class BRepBuilderGeometryId
    {
        internal BRepBuilderGeometryId(int id) { this.id = id; }

        internal readonly int id;
    }

    public class BRepBuilderSurfaceGeometry
    {
        BRepBuilderSurfaceGeometry() { }

        /// <summary>
        /// This stub ignores both the plane and the box, so every surface is alike. Revit keeps
        /// them as the face's geometry.
        /// </summary>
        public static BRepBuilderSurfaceGeometry Create(Plane plane, object uvBox) => new BRepBuilderSurfaceGeometry();
    }

    public class BRepBuilderEdgeGeometry
    {
        BRepBuilderEdgeGeometry(XYZ start, XYZ end)
        {
            this.start = start;
            this.end = end;
        }

        internal readonly XYZ start;
        internal readonly XYZ end;

        public static BRepBuilderEdgeGeometry Create(XYZ start, XYZ end)
        {
            if (start.IsAlmostEqualTo(end)) throw new Exceptions.ArgumentsInconsistentException("The edge has no length.");
            return new BRepBuilderEdgeGeometry(start, end);
        }
    }

    /// <summary>
    /// Collects faces, loops and co-edges; a result exists only where every face and loop was
    /// finished and every loop closes, end to start, around its co-edges.
    /// </summary>
    public class BRepBuilder
    {
        readonly List<BRepBuilderEdgeGeometry> _edges = new List<BRepBuilderEdgeGeometry>();
        readonly Dictionary<int, List<int>> _faceLoops = new Dictionary<int, List<int>>();
        readonly Dictionary<int, List<(int edge, bool reversed)>> _loops = new Dictionary<int, List<(int, bool)>>();
        readonly HashSet<int> _finished = new HashSet<int>();
        readonly Dictionary<int, ElementId> _faceMaterials = new Dictionary<int, ElementId>();
        int _nextId;
        bool _result;

        public BRepBuilder(BRepType type) { Type = type; }

        internal BRepType Type { get; }

        /// <summary>
        /// This stub ignores the surface and the reversed flag and records only the face's loops
        /// and material. Revit builds the face on that surface.
        /// </summary>
        public BRepBuilderGeometryId AddFace(BRepBuilderSurfaceGeometry surface, bool reversed)
        {
            _faceLoops[++_nextId] = new List<int>();
            return new BRepBuilderGeometryId(_nextId);
        }

        public BRepBuilderGeometryId AddLoop(BRepBuilderGeometryId faceId)
        {
            _loops[++_nextId] = new List<(int, bool)>();
            _faceLoops[faceId.id].Add(_nextId);
            return new BRepBuilderGeometryId(_nextId);
        }

        public BRepBuilderGeometryId AddEdge(BRepBuilderEdgeGeometry edge)
        {
            _edges.Add(edge);
            return new BRepBuilderGeometryId(-_edges.Count);
        }

        public BRepBuilderGeometryId AddCoEdge(BRepBuilderGeometryId loopId, BRepBuilderGeometryId edgeId, bool reversed)
        {
            _loops[loopId.id].Add((-edgeId.id - 1, reversed));
            return new BRepBuilderGeometryId(++_nextId);
        }

        public void FinishLoop(BRepBuilderGeometryId loopId)
        {
            var coEdges = _loops[loopId.id];
            for (int i = 0; i < coEdges.Count; i++)
            {
                if (!end(coEdges[i]).IsAlmostEqualTo(start(coEdges[(i + 1) % coEdges.Count])))
                    throw new Exceptions.ArgumentsInconsistentException("The loop " + loopId.id + " does not close.");
            }
            _finished.Add(loopId.id);
        }

        public void FinishFace(BRepBuilderGeometryId faceId)
        {
            if (_faceLoops[faceId.id].Count == 0 || !_faceLoops[faceId.id].All(_finished.Contains))
                throw new Exceptions.ArgumentsInconsistentException("The face " + faceId.id + " has unfinished loops.");
            _finished.Add(faceId.id);
        }

        public void SetFaceMaterialId(BRepBuilderGeometryId faceId, ElementId materialId) { _faceMaterials[faceId.id] = materialId; }

        /// <summary>
        /// Here a result needs only that every face was finished. Nothing about the geometry is
        /// checked, so a Solid that does not enclose a volume still gives Result, while Revit
        /// checks the shape it builds.
        /// </summary>
        public BRepBuilderState Finish()
        {
            _result = _faceLoops.Count > 0 && _faceLoops.Keys.All(_finished.Contains);
            return _result ? BRepBuilderState.Result : BRepBuilderState.Error;
        }

        public bool IsResultAvailable() => _result;

        internal GeometryObject result()
        {
            if (!_result) throw new Exceptions.InvalidOperationException("The BRepBuilder has no result.");
            return new GeometryObject(Type == BRepType.Solid ? "solid" : "open shell", _faceLoops.Count, _faceMaterials.Values);
        }

        XYZ start((int edge, bool reversed) c) => c.reversed ? _edges[c.edge].end : _edges[c.edge].start;

        XYZ end((int edge, bool reversed) c) => c.reversed ? _edges[c.edge].start : _edges[c.edge].end;
    }

    public enum BRepBuilderState
    {
        Error = 0,
        Result
    }

    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
        {
            vertices = outerLoopVertices.ToList();
            this.materialId = materialId;
        }

        internal readonly List<XYZ> vertices;
        internal readonly ElementId materialId;
    }

    public enum TessellatedShapeBuilderTarget
    {
        AnyGeometry = 0,
        Solid
    }

    /// <summary>
    /// Builds a mesh from the faces it gets; a face with fewer than three distinct, not collinear
    /// vertices is left out.
    /// </summary>
    public class TessellatedShapeBuilder
    {
        readonly List<TessellatedFace> _faces = new List<TessellatedFace>();
        bool _open;
        TessellatedShapeBuilderResult _result;

        public TessellatedShapeBuilderTarget Target { get; set; }

        /// <summary>
        /// This stub ignores isSolid and only tracks whether a set is open. Revit uses it to say
        /// whether the face set should form a closed solid.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid)
        {
            if (_open) throw new Exceptions.InvalidOperationException("A face set is already open.");
            _open = true;
        }

        public void AddFace(TessellatedFace face)
        {
            if (!_open) throw new Exceptions.InvalidOperationException("No face set is open.");
            _faces.Add(face);
        }

        public void CloseConnectedFaceSet() { _open = false; }

        /// <summary>
        /// This stub ignores Target and always gives one mesh of the faces it keeps. Revit,
        /// depending on Target, can give solids and several geometry objects.
        /// </summary>
        public void Build()
        {
            var accepted = _faces.Where(f => f.vertices.Count >= 3 &&
                f.vertices[1].Subtract(f.vertices[0]).CrossProduct(f.vertices[2].Subtract(f.vertices[0])).GetLength() > 1e-12).ToList();
            _result = new TessellatedShapeBuilderResult(new List<GeometryObject>
            {
                new GeometryObject("mesh", accepted.Count, accepted.Select(f => f.materialId))
            });
        }

        public TessellatedShapeBuilderResult GetBuildResult() =>
            _result ?? throw new Exceptions.InvalidOperationException("Build has not been called.");
    }

    public class TessellatedShapeBuilderResult
    {
        readonly IList<GeometryObject> _objects;

        internal TessellatedShapeBuilderResult(IList<GeometryObject> objects) { _objects = objects; }

        public IList<GeometryObject> GetGeometricalObjects() => _objects;
    }

    public class DirectShape : Element
    {
        internal readonly List<GeometryObject> shape = new List<GeometryObject>();

        public string ApplicationId { get; set; }

        public string ApplicationDataId { get; set; }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            document.Modifying();
            return document.add(new DirectShape { Category = document.category(categoryId) });
        }

        public void SetShape(BRepBuilder builder) => SetShape(new List<GeometryObject> { builder.result() });

        public void SetShape(IList<GeometryObject> objects)
        {
            Document.Modifying();
            shape.Clear();
            shape.AddRange(objects);
            materialIds.Clear();
            materialIds.AddRange(objects.SelectMany(o => o.materialIds));
        }
    }
}
