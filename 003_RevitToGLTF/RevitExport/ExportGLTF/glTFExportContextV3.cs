using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitExportV3.ExportUtils;
using TELSALIA.Revit.GltfExporterAPI;

namespace RevitExportV3.ExportGLTF
{
    /// <summary>
    /// Writes the view's glTF to gltfPath, leaving out idsNotToExport, through part 2's
    /// ExportContextGltf2: the .bin and the Textures folder go beside it, or with DracoCompression
    /// part 2's toolkit step writes a .glb of the same name instead. BimPropertiesJsons lists the
    /// elements written.
    /// </summary>
    public class glTFExportContextV3 : IPhotoRenderContext
    {
        internal readonly ExportContextGltf2 Inner;
        private readonly Document _doc;
        private readonly View3D _view;
        private readonly ExportProgress _progress;
        /// <summary>The document the walk is in: a link's inside OnLinkBegin/OnLinkEnd.</summary>
        private Document _current;
        private JsonComponentsV3 _element;
        private int _count;

        public List<JsonComponentsV3> BimPropertiesJsons { get; } = new List<JsonComponentsV3>();

        public glTFExportContextV3(Document doc, View3D view3D, string gltfPath, ExportProgress progress, ExportGLTFSettingV3 setting, List<ElementId> idsNotToExport)
        {
            _doc = _current = doc;
            _view = view3D;
            _progress = progress;
            var settings = new GltfExportSettings(gltfPath)
            {
                LevelOfDetail = setting.ModelLevelOfDetail,
                ApplyDracoCompression = setting.DracoCompression,
                ExportMaterials = setting.ExportImage
            };
            // As part 2's exports do: a first pass lists the elements with geometry, which
            // ExportContextGltf2 checks truss and group members against.
            var counter = new ExportContextElementsCounter(doc);
            new CustomExporter(doc, counter) { IncludeGeometricObjects = false, ShouldStopOnError = false }.Export(view3D);
            Inner = new ExportContextGltf2(doc, counter.Elements, settings);
            if (idsNotToExport != null)
                Inner.SelectedIdsToExport = new FilteredElementCollector(doc, view3D.Id).WhereElementIsNotElementType()
                    .ToElements().Select(e => e.Id).Except(idsNotToExport).ToList();
        }

        public bool Start() => Inner.Start();

        public void Finish()
        {
            Inner.Finish();
            // No LOD levels are asked for, so part 2 needs no element list.
            new GltfExporter(Inner.Settings).WriteOutput(_doc, _view, null);
        }

        public bool IsCanceled() => Inner.IsCanceled();
        public RenderNodeAction OnViewBegin(ViewNode node) => Inner.OnViewBegin(node);
        public void OnViewEnd(ElementId elementId) => Inner.OnViewEnd(elementId);

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            _progress?.UpdataUI2("正在导出，ID：" + elementId.IntegerValue + "，请勿关闭软件。", ++_count);
            var action = Inner.OnElementBegin(elementId);
            if (action == RenderNodeAction.Proceed)
                BimPropertiesJsons.Add(_element = ToJson(_current.GetElement(elementId)));
            return action;
        }

        public void OnElementEnd(ElementId elementId)
        {
            Inner.OnElementEnd(elementId);
            _element = null;
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node) => Inner.OnInstanceBegin(node);
        public void OnInstanceEnd(InstanceNode node) => Inner.OnInstanceEnd(node);

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            _current = node.GetDocument();
            return Inner.OnLinkBegin(node);
        }

        public void OnLinkEnd(LinkNode node)
        {
            _current = _doc;
            Inner.OnLinkEnd(node);
        }

        public RenderNodeAction OnFaceBegin(FaceNode node) => Inner.OnFaceBegin(node);
        public void OnFaceEnd(FaceNode node) => Inner.OnFaceEnd(node);
        public void OnRPC(RPCNode node) => Inner.OnRPC(node);
        public void OnLight(LightNode node) => Inner.OnLight(node);

        public void OnMaterial(MaterialNode node)
        {
            Inner.OnMaterial(node);
            if (_element != null)
                _element.materialColors[(_current.GetElement(node.MaterialId) as Material)?.Name ?? "DEFAULT"] =
                    $"#{node.Color.Red:X2}{node.Color.Green:X2}{node.Color.Blue:X2}";
        }

        public void OnPolymesh(PolymeshTopology node) => Inner.OnPolymesh(node);

        /// <summary>What the element itself tells of the fields the program's property JSON holds.</summary>
        private static JsonComponentsV3 ToJson(Element e)
        {
            var type = e.Document.GetElement(e.GetTypeId()) as ElementType;
            return new JsonComponentsV3
            {
                uuid = e.UniqueId,
                name = e.Name,
                familyName = type?.FamilyName,
                typeName = type?.Name,
                typeId = e.GetTypeId().IntegerValue,
                revitId = e.Id.ToString(),
                type = e.GetType().Name,
                category = e.Category == null ? null : ((BuiltInCategory)e.Category.Id.IntegerValue).ToString()
            };
        }
    }
}
