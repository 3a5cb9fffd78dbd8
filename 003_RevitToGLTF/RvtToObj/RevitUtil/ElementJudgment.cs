using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RvtToObj.RevitUtil
{
    public static class ElementJudgment
    {
        /// <summary>
        /// The model elements of the document, or of those visible in view when it is not null.
        /// </summary>
        public static IEnumerable<Element> GetModelElementInDocument(Document doc, View view)
        {
            var collector = view == null ? new FilteredElementCollector(doc) : new FilteredElementCollector(doc, view.Id);
            return GetModelElementInList(collector.WhereElementIsNotElementType().ToElements());
        }

        /// <summary>
        /// Keeps the elements of a model category that are not types and have geometry.
        /// </summary>
        public static IEnumerable<Element> GetModelElementInList(IEnumerable<Element> elements)
        {
            return elements.Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model
                && !(e is ElementType) && e.get_Geometry(new Options()) != null).ToList();
        }
    }

    public static class FilterUtil
    {
        /// <summary>
        /// The elements of the given class (or derived from it), in the document or in view.
        /// </summary>
        public static IEnumerable<Element> FilterType(Document doc, Type type, View view = null)
        {
            var collector = view == null ? new FilteredElementCollector(doc) : new FilteredElementCollector(doc, view.Id);
            return collector.OfClass(type).ToElements();
        }
    }
}
