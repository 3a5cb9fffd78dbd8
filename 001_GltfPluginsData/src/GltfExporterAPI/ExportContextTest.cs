/*
 * Records the order in which Revit calls the export callbacks, as one text line per call in
 * ExecutionOrderList, without building any model. Each line starts with a number that ranks its
 * callback type, and material and mesh lines are indented with a tab. Link and instance begins
 * also log the transform basis vectors and origin, each on its own line. GetExecutionOrder joins
 * the recorded lines into one string.
 */
#region Namespaces
using System.Text;
using System.Collections.Generic;
using Autodesk.Revit.DB;
#endregion

namespace GltfPluginsData.GltfExporterAPI
{
  class ExportContextTest : IPhotoRenderContext, IExportContext
  {
    #region Attributes

    private Document _doc;
    private bool _alreadyMeshed;

    #endregion

    #region Constructor

    public ExportContextTest(Document doc)
    {
      _doc = doc;
    }

    #endregion

    #region Interface Implementation

    /// <summary>
    /// Always false, so the traversal is never canceled.
    /// </summary>
    public bool IsCanceled()
    {
      return false;
    }

    public bool Start()
    {
      ExecutionOrderList.Add("0 Export Start");

      return true;
    }

    public RenderNodeAction OnViewBegin(ViewNode node)
    {
      ExecutionOrderList.Add("1 View Begin " + node.NodeName);

      return RenderNodeAction.Proceed;
    }

    public RenderNodeAction OnElementBegin(ElementId elementId)
    {
      ExecutionOrderList.Add("2 Element Begin " + elementId.IntegerValue);
      return RenderNodeAction.Proceed;
    }

    public RenderNodeAction OnLinkBegin(LinkNode node)
    {
      ExecutionOrderList.Add("3 Link Begin " + node.GetSymbolId().IntegerValue);
      // A null link transform is logged as identity, so the four lines below are always written.
      var transform = node.GetTransform() ?? Transform.Identity;
      ExecutionOrderList.Add(transform.BasisX.ToString());
      ExecutionOrderList.Add(transform.BasisY.ToString());
      ExecutionOrderList.Add(transform.BasisZ.ToString());
      ExecutionOrderList.Add(transform.Origin.ToString());

      return RenderNodeAction.Proceed;
    }

    public RenderNodeAction OnInstanceBegin(InstanceNode node)
    {
      _alreadyMeshed = false;
      ExecutionOrderList.Add("3 Instance Begin " + node.GetSymbolId().IntegerValue);
      var transform = node.GetTransform();
      ExecutionOrderList.Add(transform.BasisX.ToString());
      ExecutionOrderList.Add(transform.BasisY.ToString());
      ExecutionOrderList.Add(transform.BasisZ.ToString());
      ExecutionOrderList.Add(transform.Origin.ToString());

      return RenderNodeAction.Proceed;
    }

    public void OnLight(LightNode node)
    {
      ExecutionOrderList.Add("3 Light " + node.NodeName);
    }

    public void OnRPC(RPCNode node)
    {
      ExecutionOrderList.Add("3 RPC " + node.NodeName);
    }

    public void OnInstanceEnd(InstanceNode node)
    {
      _alreadyMeshed = false;
      ExecutionOrderList.Add("4 Instance End " + node.GetSymbolId().IntegerValue);
    }

    public void OnMaterial(MaterialNode node)
    {
      // If the material element is not found, nothing follows the label.
      ExecutionOrderList.Add("\t4 Material " + _doc.GetElement(node.MaterialId)?.Name);
    }

    public RenderNodeAction OnFaceBegin(FaceNode node)
    {
      ExecutionOrderList.Add("4 Face Begin " + node.NodeName);
      return RenderNodeAction.Proceed;
    }

    public void OnPolymesh(PolymeshTopology node)
    {
      // Logs the topology object's ToString, not its points or facets.
      ExecutionOrderList.Add("\t5 Mesh " + node);
      _alreadyMeshed = true;
    }

    public void OnFaceEnd(FaceNode node)
    {
      ExecutionOrderList.Add("6 Face End " + node.NodeName);
    }

    public void OnLinkEnd(LinkNode node)
    {
      ExecutionOrderList.Add("7 Link End " + node.GetSymbolId().IntegerValue);
    }

    public void OnElementEnd(ElementId elementId)
    {
      _alreadyMeshed = false;
      // The extra newline, plus the one GetExecutionOrder adds, leaves a blank line between
      // elements.
      ExecutionOrderList.Add("8 Element End " + elementId.IntegerValue + "\n");
    }

    public void OnViewEnd(ElementId elementId)
    {
      ExecutionOrderList.Add("9 View End " + elementId.IntegerValue);
    }

    public void Finish()
    {
      ExecutionOrderList.Add("10 Export Finish");
    }

    #endregion

    #region Diagnostics

    /// <summary>
    /// Filled in callback order and never cleared, so it covers one whole export.
    /// </summary>
    public List<string> ExecutionOrderList = new List<string>();

    /// <summary>
    /// Joins entries with a newline after each; an empty list gives an empty string.
    /// </summary>
    public string GetExecutionOrder()
    {
      var sb = new StringBuilder();
      foreach (var line in ExecutionOrderList)
      {
        sb.Append(line + "\n");
      }

      return sb.ToString();
    }

    #endregion
  }
}
