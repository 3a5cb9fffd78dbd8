// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
// An in-memory document: what is added to it is what it holds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private int _nextId = 100000;

        /// <summary>Stand-in only: Revit opens or creates documents itself.</summary>
        public Document(string title, string pathName = "")
        {
            Title = title;
            PathName = pathName;
        }

        public string Title { get; private set; }
        public string PathName { get; private set; }
        public View ActiveView { get; set; }

        /// <summary>Stand-in only: adds the element, giving it its id and unique id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.UniqueId = Guid.NewGuid().ToString() + "-" + element.Id.IntegerValue.ToString("x8");
            element.Document = this;
            _elements[element.Id] = element;
            return element;
        }

        public Element GetElement(ElementId id)
        {
            return id != null && _elements.TryGetValue(id, out var e) ? e : null;
        }

        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        internal IEnumerable<Element> Elements => _elements.Values;
    }
}
