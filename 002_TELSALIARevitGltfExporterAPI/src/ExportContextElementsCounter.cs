/*
 * Walks an export once to list labels for elements that produce at least one polymesh, and writes
 * no geometry. OnElementBegin clears a flag, OnPolymesh sets it, and OnElementEnd adds a label to
 * Elements only when the flag is set. Between OnLinkBegin and OnLinkEnd, lookups go to the linked
 * document and labels use unique ids. OnLinkEnd then returns to the host document.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace TELSALIA.Revit.GltfExporterAPI
{
    class ExportContextElementsCounter : IPhotoRenderContext
    {
        /// <summary>
        /// Replaced by the linked document while inside a link. _docOriginal keeps the host so
        /// OnLinkEnd can restore it.
        /// </summary>
        private Document _doc;
        private Document _docOriginal;
        private bool _inLink;
        private bool _elementHasGeometry;

        public List<string> Elements { get; private set; }

        public ExportContextElementsCounter(Document doc)
        {
            _doc = _docOriginal = doc;
            Elements = new List<string>();
        }

        /// <summary>
        /// Never reports cancellation, so the whole view is walked.
        /// </summary>
        public bool IsCanceled() => false;

        public bool Start() => true;
        public void Finish() { }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            _elementHasGeometry = false;

            return RenderNodeAction.Proceed;
        }
        public void OnElementEnd(ElementId elementId)
        {
            if (_elementHasGeometry)
            {
                var elem = _doc.GetElement(elementId);
                // As in ExportContextBase, a space follows the category name, so both labels read
                // the category, a space and an id.
                var name = (elem.Category?.Name ?? "Other") + " ";
                if (_inLink)
                    Elements.Add(name + elem.UniqueId);
                else
                    Elements.Add(name + elementId.IntegerValue.ToString());
            }
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node) => RenderNodeAction.Proceed;
        public void OnInstanceEnd(InstanceNode node) { }

        public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;
        public void OnViewEnd(ElementId elementId) { }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            _inLink = true;
            _doc = node.GetDocument();

            return RenderNodeAction.Proceed;
        }
        public void OnLinkEnd(LinkNode node)
        {
            _doc = _docOriginal;
            _inLink = false;
        }

        public void OnMaterial(MaterialNode node) { }

        /// <summary>
        /// Several polymeshes in one element still give a single label, because the label is added
        /// once at OnElementEnd.
        /// </summary>
        public void OnPolymesh(PolymeshTopology node) => _elementHasGeometry = true;

        public void OnLight(LightNode node) { }

        public void OnRPC(RPCNode node) { }

        public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;
        public void OnFaceEnd(FaceNode node) { }
    }
}
