// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
// Filters the in-memory document's elements; each filter narrows the same collector, as in Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements;
        }

        /// <summary>
        /// The elements visible in the view. The stand-in has no per-view visibility: every element
        /// with a category that is neither a type nor a view is visible in every view. As in Revit,
        /// viewId must be a view of this document.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            if (!(document.GetElement(viewId) is View)) { throw new Exceptions.ArgumentException("viewId is not a view."); }
            _elements = document.Elements.Where(e => e.Category != null && !(e is ElementType) && !(e is View));
        }

        public FilteredElementCollector OfClass(Type type)
        {
            _elements = _elements.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _elements = _elements.Where(e => !(e is ElementType));
            return this;
        }

        public IList<Element> ToElements() => _elements.OrderBy(e => e.Id).ToList();
    }
}
