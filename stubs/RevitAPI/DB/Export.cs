// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
// CustomExporter walks the view's elements through the export context in Revit's order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed = 0, Skip = 1 }

    public enum DistributionOfNormals { AtEachPoint = 0, OnePerFace = 1, OnEachFacet = 2 }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        /// <summary>
        /// This stub's CustomExporter never calls OnLinkBegin or OnLinkEnd; Revit calls them for
        /// each linked model in the view.
        /// </summary>
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public interface IPhotoRenderContext : IExportContext { }

    public abstract class RenderNode
    {
        public string NodeName { get; internal set; } = string.Empty;
    }

    public class ViewNode : RenderNode
    {
        internal ViewNode(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        public int LevelOfDetail { get; set; } = -1;
    }

    public class InstanceNode : RenderNode
    {
        private readonly ElementId _symbolId;
        private readonly Transform _transform;
        internal InstanceNode(ElementId symbolId, Transform transform) { _symbolId = symbolId; _transform = transform; }
        public ElementId GetSymbolId() => _symbolId;
        public Transform GetTransform() => _transform;
    }

    public class LinkNode : InstanceNode
    {
        private readonly Document _document;
        internal LinkNode(Document document, ElementId symbolId, Transform transform) : base(symbolId, transform) { _document = document; }
        public Document GetDocument() => _document;
    }

    public class FaceNode : RenderNode { }
    public class LightNode : RenderNode { }

    public class RPCNode : RenderNode
    {
        /// <summary>
        /// Always null in this stub, unlike Revit, which gives the RPC content's asset.
        /// </summary>
        public Visual.Asset GetAsset() => null;
    }

    public class MaterialNode : RenderNode
    {
        private readonly Visual.Asset _appearance;

        internal MaterialNode(Document doc, ElementId materialId)
        {
            MaterialId = materialId;
            var material = doc.GetElement(materialId) as Material;
            Color = material?.Color ?? new Color(128, 128, 128);
            Transparency = (material?.Transparency ?? 0) / 100.0;
            NodeName = material?.Name ?? string.Empty;
            _appearance = (doc.GetElement(material?.AppearanceAssetId) as AppearanceAssetElement)?.GetRenderingAsset();
        }

        public ElementId MaterialId { get; }
        public Color Color { get; }
        /// <summary>0 (opaque) to 1.</summary>
        public double Transparency { get; }
        public Visual.Asset GetAppearance() => _appearance;
    }

    public struct PolymeshFacet
    {
        internal PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    public class PolymeshTopology
    {
        private readonly List<XYZ> _points;
        private readonly List<PolymeshFacet> _facets = new List<PolymeshFacet>();
        private readonly List<XYZ> _normals = new List<XYZ>();
        private readonly List<UV> _uvs;

        /// <summary>The mesh's triangles; one normal when the mesh is planar, else one per facet.</summary>
        internal PolymeshTopology(Mesh mesh)
        {
            _points = new List<XYZ>(mesh.Vertices);
            _uvs = new List<UV>(mesh.Uvs);
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                var t = mesh.get_Triangle(i);
                _facets.Add(new PolymeshFacet(t.get_Index(0), t.get_Index(1), t.get_Index(2)));
                var p0 = _points[t.get_Index(0)];
                _normals.Add((_points[t.get_Index(1)] - p0).CrossProduct(_points[t.get_Index(2)] - p0).Normalize());
            }
            if (_normals.Count > 0 && _normals.All(n => n.IsAlmostEqualTo(_normals[0])))
            {
                _normals.RemoveRange(1, _normals.Count - 1);
                DistributionOfNormals = DistributionOfNormals.OnePerFace;
            }
            else
            { DistributionOfNormals = DistributionOfNormals.OnEachFacet; }
        }

        public int NumberOfPoints => _points.Count;
        public int NumberOfFacets => _facets.Count;
        public int NumberOfNormals => _normals.Count;
        public int NumberOfUVs => _uvs.Count;
        public DistributionOfNormals DistributionOfNormals { get; }

        public IList<XYZ> GetPoints() => new List<XYZ>(_points);
        public IList<PolymeshFacet> GetFacets() => new List<PolymeshFacet>(_facets);
        public IList<XYZ> GetNormals() => new List<XYZ>(_normals);
        public XYZ GetNormal(int index) => _normals[index];
        public IList<UV> GetUVs() => new List<UV>(_uvs);
    }

    public class CustomExporter
    {
        private readonly Document _document;
        private readonly IExportContext _context;

        public CustomExporter(Document document, IExportContext context)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; } = true;

        /// <summary>
        /// Walks the model elements with geometry (not types, views or materials) in id order:
        /// Start, OnViewBegin, then per element OnElementBegin, its instances, materials and
        /// polymeshes (an entourage's RPC content instead, for a photo-render context), OnElementEnd
        /// (also after a Skip), then OnViewEnd and Finish.
        /// </summary>
        public void Export(View view)
        {
            if (view == null) { throw new ArgumentNullException(nameof(view)); }
            if (!_context.Start()) { return; }

            var options = new Options { View = view };
            if (_context.OnViewBegin(new ViewNode(view.Id) { NodeName = view.Name }) == RenderNodeAction.Proceed)
            {
                // This stub takes every model element that has geometry, whatever the view shows;
                // Revit exports only what the view displays.
                var elements = _document.Elements
                    .Where(e => !(e is ElementType) && !(e is View) && !(e is Material) && e.Category?.CategoryType == CategoryType.Model)
                    .OrderBy(e => e.Id.IntegerValue).ToList();
                foreach (var element in elements)
                {
                    if (_context.IsCanceled()) { break; }
                    var geometry = element.get_Geometry(options);
                    if (geometry == null) { continue; }
                    try
                    {
                        if (_context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                        {
                            if (element.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Entourage && _context is IPhotoRenderContext)
                            { _context.OnRPC(new RPCNode()); }
                            else { Walk(geometry); }
                        }
                        _context.OnElementEnd(element.Id);
                    }
                    catch (Exception) when (!ShouldStopOnError) { }
                }
            }
            _context.OnViewEnd(view.Id);
            _context.Finish();
        }

        private void Walk(GeometryElement geometry)
        {
            foreach (var g in geometry)
            {
                if (g is Mesh mesh)
                {
                    _context.OnMaterial(new MaterialNode(_document, mesh.MaterialElementId));
                    _context.OnPolymesh(new PolymeshTopology(mesh));
                }
                else if (g is GeometryInstance instance)
                {
                    var node = new InstanceNode(instance.SymbolId, instance.Transform) { NodeName = instance.Symbol?.Name ?? string.Empty };
                    if (_context.OnInstanceBegin(node) == RenderNodeAction.Proceed)
                    { Walk(instance.GetSymbolGeometry()); }
                    _context.OnInstanceEnd(node);
                }
                else if (g is GeometryElement nested)
                { Walk(nested); }
            }
        }
    }
}
