using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using GltfPluginsData.GltfExporterAPI;

using GltfPluginsData.GltfExporterAPI.Schema;

using View = Autodesk.Revit.DB.View;

namespace GltfPluginsData.GltfExporterAPI;

    internal class ExportContextBase
{
    protected Document _doc;

    public ExportContextBase(Document doc)
    {
        _doc = doc;
    }

    public string GetElementName(ElementId elementId, bool inLink)
    {
        Element element = _doc.GetElement(elementId);
        var categoryName = (element.Category?.Name ?? "Other") + " ";
        return inLink ? categoryName + element.UniqueId : categoryName + elementId.IntegerValue;
    }
}
