// Stand-in for Revit's API (Autodesk.Revit.DB, .Architecture, .Mechanical): Revit is the host and is not on
// these machines. Rooms and their boundaries, curves, solids and faces, links.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1, CoreBoundary = 2, CoreCenter = 3 }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    }

    /// <summary>A room or space: an area closed by boundary loops.</summary>
    public class SpatialElement : Element
    {
        /// <summary>Stand-in only: the boundary loops, at the finish faces of the bounding elements.</summary>
        public List<List<BoundarySegment>> BoundaryLoops { get; } = new List<List<BoundarySegment>>();

        /// <summary>Stand-in only: the height of the room above its boundary, in feet.</summary>
        public double UnboundedHeight { get; set; }

        /// <summary>The boundary loops; the stand-in holds them at the finish faces whatever the options.</summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            return BoundaryLoops.Select(l => (IList<BoundarySegment>)new List<BoundarySegment>(l)).ToList();
        }

        internal override IEnumerable<XYZ> ExtentPoints()
        {
            var points = BoundaryLoops.SelectMany(l => l).SelectMany(s => s.GetCurve().Tessellate()).ToList();
            return points.Concat(points.Select(p => new XYZ(p.X, p.Y, p.Z + UnboundedHeight)));
        }
    }

    public class BoundarySegment
    {
        /// <summary>Stand-in only: a piece of boundary along curve.</summary>
        public BoundarySegment(Curve curve) { _curve = curve; }
        private readonly Curve _curve;
        public Curve GetCurve() => _curve;
    }

    public abstract class Curve : GeometryObject
    {
        /// <summary>Points along the curve, ends included.</summary>
        public abstract IList<XYZ> Tessellate();
    }

    public class Line : Curve
    {
        private readonly XYZ _start, _end;
        private Line(XYZ start, XYZ end) { _start = start; _end = end; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < 0.00256) { throw new Exceptions.ArgumentException("The points are too close together."); }
            return new Line(endpoint1, endpoint2);
        }

        public override IList<XYZ> Tessellate() => new List<XYZ> { _start, _end };
    }

    public class Solid : GeometryObject
    {
        /// <summary>Stand-in only: a solid bounded by faces.</summary>
        public Solid(IEnumerable<Face> faces) { Faces = new FaceArray(faces); }
        public FaceArray Faces { get; }
    }

    public abstract class Face
    {
        protected Face(IEnumerable<IEnumerable<Curve>> edgeLoops)
        {
            EdgeLoops = new EdgeArrayArray(edgeLoops.Select(l => new EdgeArray(l.Select(c => new Edge(c)))));
        }

        public EdgeArrayArray EdgeLoops { get; }
    }

    public class PlanarFace : Face
    {
        /// <summary>Stand-in only: a flat face with its normal and its loops of edges.</summary>
        public PlanarFace(XYZ faceNormal, params IEnumerable<Curve>[] edgeLoops) : base(edgeLoops) { FaceNormal = faceNormal; }
        public XYZ FaceNormal { get; }
    }

    public class Edge
    {
        private readonly Curve _curve;
        internal Edge(Curve curve) { _curve = curve; }
        public Curve AsCurve() => _curve;
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> _items;
        internal FaceArray(IEnumerable<Face> items) { _items = items.ToList(); }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> _items;
        internal EdgeArray(IEnumerable<Edge> items) { _items = items.ToList(); }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable
    {
        private readonly List<EdgeArray> _items;
        internal EdgeArrayArray(IEnumerable<EdgeArray> items) { _items = items.ToList(); }
        public EdgeArray this[int index] => _items[index];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class RevitLinkInstance : Element
    {
        private readonly Document _linkDocument;
        /// <summary>Stand-in only: an instance of the linked document.</summary>
        public RevitLinkInstance(Document linkDocument) { _linkDocument = linkDocument; }
        public Document GetLinkDocument() => _linkDocument;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        /// <summary>The room's closed shell; the stand-in's is the room's own geometry (solids).</summary>
        public GeometryElement ClosedShell => new GeometryElement(Geometry);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>A space (the namespace part 3 imports; nothing of it is called).</summary>
    public class Space : SpatialElement { }
}
