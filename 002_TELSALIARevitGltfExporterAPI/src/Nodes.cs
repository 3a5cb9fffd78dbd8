using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using GltfPluginsData.GltfExporterAPI;

namespace TELSALIA.Revit.GltfExporterAPI
{
  /// <summary>
  /// Class storing nodes and containing logic for node creation
  /// </summary>
  class Nodes : IEnumerable<NodeTemp>
  {
    // list, where all nodes stored
    private List<NodeTemp> _nodes;

    // secondary list, where parent nodes with unadded children stored
    private Stack<NodeTemp> _parentNodes;

    // current creation status
    private NodeCreationStatus _status;

    // dictionary, which is used to lookup raltionship between fully defined node and its ancestor candidate
    // when ancestor candidate is created it becomes parent of fully defined node and his node index is removed from the dictionary
    private Dictionary<NodeName, NodeName> _prospectiveChildrenOfNode;

    // dictionary which stores node indeces of group nodes
    private Dictionary<string, int> _nodeGroupIndeces;

    public Nodes()
    {
      RootsIndeces = new List<int>();
      _nodes = new List<NodeTemp>();
      _parentNodes = new Stack<NodeTemp>();
      _status = NodeCreationStatus.ReadyToAddNew;
      _prospectiveChildrenOfNode = new Dictionary<NodeName, NodeName>();
      _nodeGroupIndeces = new Dictionary<string, int>();
    }

    public void Add(NodeName nodeName, bool isInstance = false)
    {
      NodeTemp node = new NodeTemp(nodeName);
      node.isInstance = isInstance;
      switch (_status)
      {
        case NodeCreationStatus.ReadyToAddNew:
        case NodeCreationStatus.EmptyCreated:
          _parentNodes.Push(node);
          _status = NodeCreationStatus.EmptyCreated;
          break;
        // Content was already given to the stack top, so it is stored first and the new node is
        // then added as a fresh empty one.
        case NodeCreationStatus.ContentAdded:
          Cash();
          Add(nodeName, isInstance);
          break;
      }
    }

    public void Fill(int meshIndex, Transform transform)
    {
      // Fill does nothing when no node is waiting on the stack.
      if (_parentNodes.Count > 0)
      {
        _parentNodes.Peek().MeshIndex = meshIndex;
        _parentNodes.Peek().Transform = transform;
        _status = NodeCreationStatus.ContentAdded;
      }
    }

    public void Fill(params NodeName[] childrenNames)
    {
      if (_parentNodes.Count > 0 && childrenNames != null)
      {
        foreach (var name in childrenNames)
        {
          // The most recent node with the same Id is taken, since the same element may appear more
          // than once.
          int childrenNodeInd = _nodes.FindLastIndex(n => { return n.NameCombined.Id == name.Id; });
          if (childrenNodeInd != -1)
          {
            // A copy is pushed because RemoveNode drops the original from the list; Cash then
            // re-adds the copy under the current parent on top of the stack.
            var childrenNode = NodeTemp.Copy(_nodes[childrenNodeInd]);
            RemoveNode(childrenNodeInd);
            _parentNodes.Push(childrenNode);
            Cash();
          }
          else
          {
            // The child is not created yet, so the link is remembered until it arrives in Cash;
            // adding the same name twice throws.
            _prospectiveChildrenOfNode.Add(name, _parentNodes.Peek().NameCombined);
          }
        }
        _status = NodeCreationStatus.ContentAdded;
      }
    }

    public void Cash()
    {
      if (_parentNodes.Count > 0)
      {
        NodeTemp node = _parentNodes.Pop();
        if (node.IsEmpty)
        {
          // An empty node is kept only when some awaited child names it as parent, so the child
          // has a node to attach to later.
          if (_prospectiveChildrenOfNode.ContainsValue(node.NameCombined))
          {
            AddToList(node);
          }
        }
        else
        {
          NodeName possibleParent;
          if (_prospectiveChildrenOfNode.TryGetValue(node.NameCombined, out possibleParent))
          {
            // A node whose parent arrived earlier is attached under that parent's last index
            // instead of the stack top or group.
            var prospectiveParentIndex = _nodes.FindLastIndex(n => { return n.NameCombined == possibleParent; });
            AddToListAsChildOf(node, prospectiveParentIndex);
            _prospectiveChildrenOfNode.Remove(node.NameCombined);
          }
          else
          {
            AddToList(node);
          }
        }
      }
      _status = NodeCreationStatus.ReadyToAddNew;
    }

    private void AddToList(NodeTemp node)
    {
      // temporary hack to reduce nodes
      if (node.Children.Count == 1 && _nodes[node.Children[0]].isInstance)
      {
        var child = node.Children[0];
        node.MeshIndex = _nodes[child].MeshIndex;
        node.Transform = _nodes[child].Transform;
        node.Children = _nodes[child].Children;
        node.NameCombined.ResetOmits();
        RemoveNode(child);
      }

      if (_parentNodes.Count > 0)
      {
        _nodes.Add(node);
        node.Parent = _parentNodes.Peek();
        _parentNodes.Peek().Children.Add(_nodes.Count - 1);
        // A child in the same category as its parent hides the category in its name.
        if (node.NameCombined.Category == node.Parent.NameCombined.Category)
        {
          node.NameCombined.OmitCategory = true;
        }
      }
      else
      {
        // new group node creation
        if (!_nodeGroupIndeces.ContainsKey(node.NameCombined.Category))
        {
          NodeTemp nodeGroup = new NodeTemp(node.NameCombined);
          nodeGroup.NameCombined.OmitId = true;
          _nodes.Add(nodeGroup);
          _nodeGroupIndeces.Add(node.NameCombined.Category, _nodes.Count - 1);
          RootsIndeces.Add(_nodes.Count - 1);
        }
        node.NameCombined.OmitCategory = true;
        AddToListAsChildOf(node, _nodeGroupIndeces[node.NameCombined.Category]);
      }
    }

    private void AddToListAsChildOf(NodeTemp node, int parentIndex)
    {
      // temporary hack to reduce nodes
      if (node.Children.Count == 1 && _nodes[node.Children[0]].isInstance)
      {
        var child = node.Children[0];
        node.MeshIndex = _nodes[child].MeshIndex;
        node.Transform = _nodes[child].Transform;
        node.Children = _nodes[child].Children;
        node.NameCombined.ResetOmits();
        RemoveNode(child);
      }

      _nodes.Add(node);
      node.Parent = _nodes[parentIndex];
      node.Parent.Children.Add(_nodes.Count - 1);
    }
    
    public int Count { get { return _nodes.Count; } }
    
    public List<int> RootsIndeces { get; private set; }

    /// <summary>
    /// Opposed to normal node, which has identity transform as default, in our pipline empty node WILL have identity transform as default
    /// Therefore "emptiness" is used to reduce gltf file
    /// </summary>    
    private Transform RemoveNode(int index)
    {
      // saving transform of empty (without children) node
      NodeTemp node = _nodes[index];
      Transform transform = node?.Transform ?? Transform.Identity;

      // remove node
      _nodes.RemoveAt(index);

      // reorder childrens
      int i;
      for (i = 0; i < _nodes.Count; i++)
      {
        // Every list index above the removed one shifts down by one, so child references are
        // dropped if equal and decremented if greater; skipping this leaves children pointing at
        // the wrong node.
        _nodes[i].Children.Remove(index);
        for (int j = 0; j < _nodes[i].Children.Count; j++)
        {
          if (_nodes[i].Children[j] > index)
          {
            _nodes[i].Children[j]--;
          }
        }
      }
     
      // reorder children for parenrs waiting on creation
      foreach (var parent in _parentNodes)
      {
        for (int ind = 0; ind < parent.Children.Count; ind++)
        {
          if (parent.Children[ind] > index)
          {
            parent.Children[ind] -= 1;
          }
        }
      }


      // removing group node
      List<string> groupKeyToBeUpdated = new List<string>();
      foreach (var group in _nodeGroupIndeces)
      {
        if (group.Value == index)
        {
          _nodeGroupIndeces.Remove(group.Key);
          // Removing while enumerating a dictionary is only allowed because the loop exits right
          // away; at most one group maps to a given index.
          break;
        }
      }

      foreach (var group in _nodeGroupIndeces)
      {
        if (group.Value > index)
        {
          groupKeyToBeUpdated.Add(group.Key);
        }
      }

      // Keys are collected first and decremented afterwards because the dictionary cannot be
      // changed while it is being enumerated.
      foreach (var key in groupKeyToBeUpdated)
      {
        _nodeGroupIndeces[key]--;
      }

      // Root indices are shifted the same way so they keep pointing at group nodes; this comes
      // before the parent's removal below, which shifts them again.
      RootsIndeces.Remove(index);
      for (int i2 = 0; i2 < RootsIndeces.Count; i2++)
      {
        if (RootsIndeces[i2] > index)
        {
          RootsIndeces[i2]--;
        }
      }

      // removing parents of empty node as well
      if (node.Parent?.IsEmpty ?? false)
      {
        // The parent index is looked up by name after this node has already been removed, so the
        // search runs on the shifted list; the returned transform is folded into this node's
        // transform.
        Transform parentTransform = RemoveNode(_nodes.FindIndex(n => { return n.NameCombined == node.Parent.NameCombined; }));
        transform = transform.Multiply(parentTransform);
      }
      return transform;
    }

    public void UpdateLinkNode(string linkedProjectName, Transform transform)
    {
      // Assumes a node is on the stack; Peek throws on an empty stack.
      _parentNodes.Peek().NameCombined.AddNameSpecifier(linkedProjectName);
      _parentNodes.Peek().Transform = transform;
    }

    public IEnumerator<NodeTemp> GetEnumerator()
    {
      foreach (var node in _nodes)
      {
        yield return node;
      }
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
