using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace GltfPluginsData.GltfExporterAPI;
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
[Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
public class TestCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            #region 导出
            GltfExportSettings gltfExportSettings = new GltfExportSettings(@"C:\Users\Administrator\Desktop\a\asd2\GSExport.gltf")
            {
                ApplyDracoCompression = true,
                ApplyMicrosoftLodExtension = false,
                ExportMaterials = true,
                LevelOfDetail = 8,
                MeshGrouping = GroupMeshes.ByElement,
            };

            GltfExporter gltfExporter = new GltfExporter(gltfExportSettings);
            gltfExporter.Export(doc, doc.ActiveView as View3D);
            #endregion

            TaskDialog.Show("结果", "成功导出");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("执行失败：", ex.Message + ex.StackTrace);

            return Result.Failed;
        }
    }
}
