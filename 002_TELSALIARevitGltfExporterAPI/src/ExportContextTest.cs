/*
 * Records, as numbered text lines, the order in which Revit calls an export context's callbacks,
 * so a traversal can be inspected. Each callback appends one entry, and the number prefixes
 * roughly follow nesting depth. Link and instance begins also record their transform's three basis
 * vectors and origin. Material and mesh entries are tab-indented. After the export,
 * GetExecutionOrder joins the list into one string.
 */
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;

namespace TELSALIA.Revit.GltfExporterAPI
{
    internal class ExportContextTest : IPhotoRenderContext
    {
        private readonly Document _doc;
        /// <summary>
        /// Set by OnPolymesh, and cleared at instance begin, instance end and element end.
        /// </summary>
        private bool _alreadyMeshed;

        /// <summary>
        /// Every entry is followed by a newline. Element-end entries already end with one, which
        /// leaves a blank line between elements.
        /// </summary>
        public string GetExecutionOrder()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string s in ExecutionOrderList)
            {
                sb.Append(s + "\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Public so the caller can read the entries after the export finishes.
        /// </summary>
        public List<string> ExecutionOrderList = new List<string>();

        public ExportContextTest(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Always false, so the traversal is never stopped early.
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
            ExecutionOrderList.Add($"1 View Begin {node.NodeName}");

            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            ExecutionOrderList.Add($"2 Element Begin {elementId.IntegerValue}");
            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            ExecutionOrderList.Add($"3 Link Begin {node.GetSymbolId().IntegerValue}");
            // A link with no transform is recorded as Identity.
            Transform transform = node.GetTransform() ?? Transform.Identity;
            ExecutionOrderList.Add(transform.BasisX.ToString());
            ExecutionOrderList.Add(transform.BasisY.ToString());
            ExecutionOrderList.Add(transform.BasisZ.ToString());
            ExecutionOrderList.Add(transform.Origin.ToString());
            
            return RenderNodeAction.Proceed;
        }



        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            _alreadyMeshed = false;
            ExecutionOrderList.Add($"3 Instance Begin {node.GetSymbolId().IntegerValue}");
            // Unlike the link case, there is no fallback here if the transform is null.
            Transform transform = node.GetTransform();
            ExecutionOrderList.Add(transform.BasisX.ToString());
            ExecutionOrderList.Add(transform.BasisY.ToString());
            ExecutionOrderList.Add(transform.BasisZ.ToString());
            ExecutionOrderList.Add(transform.Origin.ToString());

            return RenderNodeAction.Proceed;
        }

        public void OnLight(LightNode node)
        {
            ExecutionOrderList.Add($"3 Light {node.NodeName}");
        }

        public void OnRPC(RPCNode node)
        {
            ExecutionOrderList.Add($"3 RPC {node.NodeName}");
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            _alreadyMeshed = false;
            ExecutionOrderList.Add($"4 Instance End {node.GetSymbolId().IntegerValue}");
        }

        public void OnMaterial(MaterialNode node)
        {
            // The name is blank when the material id does not resolve to an element.
            ExecutionOrderList.Add($"\t4 Material {_doc.GetElement(node.MaterialId)?.Name}");
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            ExecutionOrderList.Add($"4 Face Begin {node.NodeName}");
            return RenderNodeAction.Proceed;
        }

        public void OnPolymesh(PolymeshTopology node)
        {
            // The entry uses the topology object's ToString text.
            ExecutionOrderList.Add($"\t5 Mesh {node}");
            _alreadyMeshed = true;
        }

        public void OnFaceEnd(FaceNode node)
        {
            ExecutionOrderList.Add($"6 Face End {node.NodeName}");
        }

        public void OnLinkEnd(LinkNode node)
        {
            ExecutionOrderList.Add($"7 Link End {node.GetSymbolId().IntegerValue}");
        }

        public void OnElementEnd(ElementId elementId)
        {
            _alreadyMeshed = false;
            // The trailing newline separates one element's entries from the next in
            // GetExecutionOrder's output.
            ExecutionOrderList.Add($"8 Element End {elementId.IntegerValue}\n");
        }

        public void OnViewEnd(ElementId elementId)
        {
            ExecutionOrderList.Add($"9 View End {elementId.IntegerValue}");
        }

        public void Finish()
        {
            ExecutionOrderList.Add("10 Export Finish");
        }
    }
}
