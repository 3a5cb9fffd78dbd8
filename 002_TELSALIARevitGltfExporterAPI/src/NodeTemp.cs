/*
 * Holds one node before it becomes a glTF node: a name, an optional mesh index, child positions
 * within its collection, and a Revit transform. GltfExt.AddNodes reads these fields to build the
 * glTF nodes.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using GltfPluginsData.GltfExporterAPI;

namespace TELSALIA.Revit.GltfExporterAPI
{
  internal class NodeTemp
  {
    public NodeName NameCombined;
    public int? MeshIndex;
    public NodeTemp Parent;
    public List<int> Children;
    public Transform Transform;
    public bool isInstance = false;

    /// <summary>
    /// A node with neither a mesh nor children counts as empty.
    /// </summary>
    public bool IsEmpty
    {
      get
      {
        return MeshIndex == null && Children.Count == 0;
      }
    }

    public NodeTemp(NodeName name)
    {
      NameCombined = new NodeName(name.Category, name.Id);
      Children = new List<int>();
    }

    public NodeTemp(string id, string category)
    {
      NameCombined = new NodeName(category, id);
      Children = new List<int>();
    }

    /// <summary>
    /// The copy shares the source's Children list and Transform object, so adding children to one
    /// changes the other. Parent is not carried over.
    /// </summary>
    public static NodeTemp Copy(NodeTemp node)
    {
      return new NodeTemp(new NodeName(node.NameCombined.Category, node.NameCombined.Id))
      {
        Children = node.Children,
        MeshIndex = node.MeshIndex,
        Transform = node.Transform,
        isInstance = node.isInstance
      };
    }
  }
}
