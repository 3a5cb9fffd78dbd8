using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitExportV3.ExportGLTF
{
    /// <summary>
    /// Writes only elems of the view to gltfPath, as glTFExportContextV3 writes a view. The progress
    /// page counts symbols here, and ConvertorMain moves it before each one, so this context leaves
    /// the page alone.
    /// </summary>
    public class glTFExportContextForSymbolV3 : glTFExportContextV3
    {
        public glTFExportContextForSymbolV3(Document doc, View3D view3D, string gltfPath, ExportProgress progress, ExportGLTFSettingV3 setting, List<FamilyInstance> elems)
            : base(doc, view3D, gltfPath, null, setting, null)
        {
            Inner.SelectedIdsToExport = elems.Select(e => e.Id).ToList();
        }
    }
}
