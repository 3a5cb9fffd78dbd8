/*
 * Builds a label for an element from its category name, or "Other" if it has none, followed by an
 * id.
 */
using Autodesk.Revit.DB;

namespace TELSALIA.Revit.GltfExporterAPI
{
    internal class ExportContextBase
    {
        protected Document _doc;

        public ExportContextBase(Document doc) => _doc = doc;

        public string GetElementName(ElementId elementId, bool inLink)
        {
            var elem = _doc.GetElement(elementId);
            var name = (elem.Category?.Name ?? "Other") + " ";
            // Inside a link the unique id is used, otherwise the integer id, e.g. "Walls 12345".
            if (inLink)
                return name + elem.UniqueId;
            return name + elementId.IntegerValue.ToString();
        }
    }
}
