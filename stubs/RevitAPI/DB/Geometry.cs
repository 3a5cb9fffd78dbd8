// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var l = GetLength(); return l == 0 ? this : this / l; }
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);

        public override string ToString() => "(" + X.ToString("0.000000000") + ", " + Y.ToString("0.000000000") + ", " + Z.ToString("0.000000000") + ")";
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class Transform
    {
        private Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        /// <summary>Rotation by angle (radians) about axis through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var a = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            XYZ Col(XYZ e) => e * c + a.CrossProduct(e) * s + a * (a.DotProduct(e) * t);
            return new Transform(XYZ.Zero, Col(XYZ.BasisX), Col(XYZ.BasisY), Col(XYZ.BasisZ));
        }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }

        public bool IsIdentity => IsTranslation && Origin.IsAlmostEqualTo(XYZ.Zero);
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        /// <summary>this * right: right applied first.</summary>
        public Transform Multiply(Transform right)
        {
            return new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
        }

        public Transform Inverse
        {
            get
            {
                double a = BasisX.X, b = BasisY.X, c = BasisZ.X;
                double d = BasisX.Y, e = BasisY.Y, f = BasisZ.Y;
                double g = BasisX.Z, h = BasisY.Z, i = BasisZ.Z;
                double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
                // Rows of the inverse of the 3x3 matrix whose columns are the bases.
                var r0 = new XYZ(e * i - f * h, c * h - b * i, b * f - c * e) / det;
                var r1 = new XYZ(f * g - d * i, a * i - c * g, c * d - a * f) / det;
                var r2 = new XYZ(d * h - e * g, b * g - a * h, a * e - b * d) / det;
                var bx = new XYZ(r0.X, r1.X, r2.X);
                var by = new XYZ(r0.Y, r1.Y, r2.Y);
                var bz = new XYZ(r0.Z, r1.Z, r2.Z);
                var inv = new Transform(XYZ.Zero, bx, by, bz);
                inv.Origin = XYZ.Zero - inv.OfVector(Origin);
                return inv;
            }
        }
    }

    public abstract class GeometryObject { }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = new List<GeometryObject>(objects); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A triangle mesh in one material.</summary>
    public class Mesh : GeometryObject
    {
        private readonly List<int> _indices;

        /// <summary>Stand-in only: vertices and three indices per triangle.</summary>
        public Mesh(IList<XYZ> vertices, IList<int> triangleIndices, ElementId materialElementId)
        {
            Vertices = new List<XYZ>(vertices);
            _indices = new List<int>(triangleIndices);
            MaterialElementId = materialElementId ?? ElementId.InvalidElementId;
        }

        public IList<XYZ> Vertices { get; }
        /// <summary>Stand-in only: texture coordinates, one per vertex; none unless added.</summary>
        public IList<UV> Uvs { get; } = new List<UV>();
        public int NumTriangles => _indices.Count / 3;
        public ElementId MaterialElementId { get; }
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(_indices[index * 3], _indices[index * 3 + 1], _indices[index * 3 + 2]);
    }

    public class MeshTriangle
    {
        private readonly int[] _indices;
        internal MeshTriangle(int a, int b, int c) { _indices = new[] { a, b, c }; }
        public int get_Index(int i) => _indices[i];
    }

    /// <summary>The geometry of a symbol placed with a transform.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly Element _symbol;
        internal GeometryInstance(Element symbol, Transform transform) { _symbol = symbol; Transform = transform; }

        public Transform Transform { get; }
        public Element Symbol => _symbol;
        internal ElementId SymbolId => _symbol?.Id ?? ElementId.InvalidElementId;

        public GeometryElement GetSymbolGeometry() => new GeometryElement(_symbol?.Geometry ?? new List<GeometryObject>());

        /// <summary>The symbol's geometry moved by the instance transform.</summary>
        public GeometryElement GetInstanceGeometry()
        {
            var result = new List<GeometryObject>();
            foreach (var g in GetSymbolGeometry())
            {
                if (g is Mesh m)
                {
                    var points = new List<XYZ>();
                    foreach (var p in m.Vertices) { points.Add(Transform.OfPoint(p)); }
                    var indices = new List<int>();
                    for (int i = 0; i < m.NumTriangles; i++)
                    {
                        var t = m.get_Triangle(i);
                        indices.Add(t.get_Index(0)); indices.Add(t.get_Index(1)); indices.Add(t.get_Index(2));
                    }
                    result.Add(new Mesh(points, indices, m.MaterialElementId));
                }
                else { result.Add(g); }
            }
            return new GeometryElement(result);
        }
    }
}
