using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace GltfPluginsData.GltfExporterAPI;

    internal class ExportContextElementsCounter : IPhotoRenderContext
{
    List<string> _elements;
    Document _doc;
    Document _docOriginal;

    bool _inLink;
    bool _elementHasGeometry;

    public List<string> Elements { get { return _elements; } }

    public ExportContextElementsCounter(Document doc)
    {
        _docOriginal = doc;
        _doc = doc;
        _elements = new List<string>();
    }

    public bool IsCanceled()
    {
        return false;
    }

    public bool Start()
    {
        return true;
    }

    public void Finish()
    {
    }

    public RenderNodeAction OnElementBegin(ElementId elementId)
    {
        _elementHasGeometry = false;
        return RenderNodeAction.Proceed;
    }

    public void OnElementEnd(ElementId elementId)
    {
        if (_elementHasGeometry)
        {
            Element element = _doc.GetElement(elementId);
            string categoryName = element.Category?.Name ?? "Other";
            string elementName = categoryName + " ";
            if (_inLink)
            {
                _elements.Add(elementName + element.UniqueId);
            }
            else
            {
                _elements.Add(elementName + elementId.IntegerValue);
            }
        }
    }

    public RenderNodeAction OnInstanceBegin(InstanceNode node)
    {
        return RenderNodeAction.Proceed;
    }

    public void OnInstanceEnd(InstanceNode node)
    {
    }

    public RenderNodeAction OnViewBegin(ViewNode node)
    {
        return RenderNodeAction.Proceed;
    }

    public void OnViewEnd(ElementId elementId)
    {
    }

    public RenderNodeAction OnLinkBegin(LinkNode node)
    {
        _inLink = true;
        // The node is exported as geometry nodes.
        _doc = node.GetDocument();
        return RenderNodeAction.Proceed;
    }

    public void OnLinkEnd(LinkNode node)
    {
        _doc = _docOriginal;
        _inLink = false;
    }

    public void OnMaterial(MaterialNode node)
    {
    }

    public void OnPolymesh(PolymeshTopology node)
    {
        _elementHasGeometry = true;
    }

    public void OnLight(LightNode node)
    {
    }

    public void OnRPC(RPCNode node)
    {
    }

    public RenderNodeAction OnFaceBegin(FaceNode node)
    {
        return RenderNodeAction.Proceed;
    }

    public void OnFaceEnd(FaceNode node)
    {
    }
}
