/*
 * Builds the node tree from a stream of calls. Add opens a node on a stack of open nodes; Fill
 * gives the top node either a mesh and transform or a set of child names; Cash closes the top node
 * and stores it in a flat list. Stored nodes refer to each other by list position, so every
 * removal renumbers children, category group indices and roots. A node that closes while nothing
 * else is open goes under a group node for its category, and that group node is a root. Child
 * names that are not stored yet are remembered and attached when that child closes.
 */
using Autodesk.Revit.DB;
using GltfPluginsData.GltfExporterAPI.Schema;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI.Selection;
using System.Collections;

namespace GltfPluginsData.GltfExporterAPI
{
    /// <summary>
    /// Container for node trees being created during conversion process
    /// </summary>
    class Nodes : IEnumerable<NodeTemp>
    {
        public List<int> RootsIndeces { get; private set; }
        private List<NodeTemp> _nodes;
        /// <summary>
        /// The top node is the one that Fill and UpdateLinkNode change, and a closing node is
        /// attached to the open node under it.
        /// </summary>
        private Stack<NodeTemp> _parentNodes;
        private NodeCreationStatus _status;

        /// <summary>
        /// Maps a child name requested before that child existed to the name object of the node
        /// that asked for it.
        /// </summary>
        private Dictionary<NodeName, NodeName> _prospectiveChildrenOfNode;
        /// <summary>
        /// Maps category text to the list position of that category's group node.
        /// </summary>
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

        #region Public methods
        /// <summary>
        /// If the top node already has content, it is closed first and the call repeats in
        /// ReadyToAddNew, so the new node becomes its sibling. Otherwise the new node is pushed on
        /// top and nests inside the open one.
        /// </summary>
        public void Add(NodeName nodeName, bool isInstance = false)
        {
            var node = new NodeTemp(nodeName);
            node.isInstance = isInstance;

            switch (_status)
            {
                case NodeCreationStatus.ReadyToAddNew:
                case NodeCreationStatus.EmptyCreated:
                    _parentNodes.Push(node);
                    _status = NodeCreationStatus.EmptyCreated;
                    break;
                case NodeCreationStatus.ContentAdded:
                    this.Cash();
                    Add(nodeName, isInstance);
                    break;
            }
        }

        /// <summary>
        /// Does nothing when no node is open.
        /// </summary>
        public void Fill(int meshIndex, Transform transform)
        {
            if (_parentNodes.Count > 0)
            {
                _parentNodes.Peek().MeshIndex = meshIndex;
                _parentNodes.Peek().Transform = transform;
                _status = NodeCreationStatus.ContentAdded;
            }
        }

        /// <summary>
        /// Each name is matched by Id against the last stored node with that Id. A match is copied
        /// and the original removed; the copy is then pushed and closed at once, so it is stored as
        /// a child of the current top node. Without a match the name goes to the pending map, and
        /// Dictionary.Add throws if that name is already pending.
        /// </summary>
        public void Fill(params NodeName[] childrenNames)
        {
            if (_parentNodes.Count > 0 && childrenNames != null)
            {
                for (int i = 0; i < childrenNames.Length; i++)
                {
                    var name = childrenNames[i];
                    int nodeMatch = _nodes.FindLastIndex(n => n.NameCombined.Id == name.Id);
                    if (nodeMatch != -1)
                    {
                        NodeTemp nodeChild = NodeTemp.Copy(_nodes[nodeMatch]);
                        RemoveNode(nodeMatch);
                        _parentNodes.Push(nodeChild);
                        Cash();
                    }
                    else
                    {
                        _prospectiveChildrenOfNode.Add(name, _parentNodes.Peek().NameCombined);
                    }
                }
                _status = NodeCreationStatus.ContentAdded;
            }
        }

        /// <summary>
        /// An empty node is kept only if a pending child names it as its parent, so that child has
        /// somewhere to attach; other empty nodes are dropped. A node that is itself pending is
        /// attached under its parent, found by reference to the name object, and then leaves the
        /// map.
        /// </summary>
        public void Cash()
        {
            if (_parentNodes.Count > 0)
            {
                var node = _parentNodes.Pop();
                if (node.IsEmpty)
                {
                    if (_prospectiveChildrenOfNode.ContainsValue(node.NameCombined))
                    {
                        this.AddToList(node);
                    }
                }
                else if (_prospectiveChildrenOfNode.TryGetValue(node.NameCombined, out NodeName parentName))
                {
                    int parentIndex = _nodes.FindLastIndex(n => object.ReferenceEquals(n.NameCombined, parentName));
                    AddToListAsChildOf(node, parentIndex);
                    _prospectiveChildrenOfNode.Remove(node.NameCombined);
                }
                else
                {
                    AddToList(node);
                }
            }
            _status = NodeCreationStatus.ReadyToAddNew;
        }

        /// <summary>
        /// A node whose only child is an instance takes over that child's mesh, transform and
        /// children, clears its omit flags and removes the child. Example: node A with Children
        /// [5], where node 5 is an instance with mesh 3, ends with mesh 3 and node 5's children.
        /// </summary>
        private void AddToList(NodeTemp node)
        {
            // Make exceptions for instances
            if (node.Children.Count == 1 && _nodes[node.Children[0]].isInstance)
            {
                int childIndex = node.Children[0];
                node.MeshIndex = _nodes[childIndex].MeshIndex;
                node.Transform = _nodes[childIndex].Transform;
                node.Children = _nodes[childIndex].Children;

                node.NameCombined.ResetOmits();

                this.RemoveNode(childIndex);
            }

            // The open parent is not in the list yet, but its Children already record this node's
            // list position.
            if (_parentNodes.Count > 0)
            {
                _nodes.Add(node);
                node.Parent = _parentNodes.Peek();
                _parentNodes.Peek().Children.Add(_nodes.Count - 1);

                // Repeating the parent's category in the name text would be redundant, so it is
                // hidden.
                if (node.NameCombined.Category == node.Parent.NameCombined.Category)
                {
                    node.NameCombined.OmitCategory = true;
                }
            }
            else
            {
                // Creating a class node
                if (!_nodeGroupIndeces.ContainsKey(node.NameCombined.Category))
                {
                    // The group node copies the first node's category and id but hides the id, so
                    // its text is just the category.
                    NodeTemp groupNode = new NodeTemp(node.NameCombined);
                    groupNode.NameCombined.OmitId = true;

                    _nodes.Add(groupNode);
                    _nodeGroupIndeces.Add(node.NameCombined.Category, _nodes.Count - 1);
                    RootsIndeces.Add(_nodes.Count - 1);
                }
                node.NameCombined.OmitCategory = true;
                AddToListAsChildOf(node, _nodeGroupIndeces[node.NameCombined.Category]);
            }
        }

        /// <summary>
        /// Applies the same instance rule as AddToList, then appends the node and links it to the
        /// stored parent at parentIndex.
        /// </summary>
        private void AddToListAsChildOf(NodeTemp node, int parentIndex)
        {
            // Exceptions for instance

            if (node.Children.Count == 1 && _nodes[node.Children[0]].isInstance)
            {
                int childIndex = node.Children[0];
                node.MeshIndex = _nodes[childIndex].MeshIndex;
                node.Transform = _nodes[childIndex].Transform;
                node.Children = _nodes[childIndex].Children;

                node.NameCombined.ResetOmits();

                this.RemoveNode(childIndex);
            }

            _nodes.Add(node);
            node.Parent = _nodes[parentIndex];
            node.Parent.Children.Add(_nodes.Count - 1);
        }

        /// <summary>
        /// Deletes a stored node and renumbers every reference above its position. A null transform
        /// counts as Transform.Identity. The result is this node's transform composed with those of
        /// any parents removed because they became empty. Example: with the list [G, A, B] and
        /// G.Children [1, 2], removing 1 leaves [G, B] and G.Children [1].
        /// </summary>
        private Transform RemoveNode(int index)
        {
            var node = _nodes[index];
            Transform transform = node?.Transform ?? Transform.Identity;

            _nodes.RemoveAt(index);
            // remove its index from all parents
            for (int i = 0; i < _nodes.Count; i++)
            {
                // The removed position is taken out before higher ones shift down. In the other
                // order, the next node's shifted index would equal it and could be removed
                // instead.
                _nodes[i].Children.Remove(index);
                for (int j = 0; j < _nodes[i].Children.Count; j++)
                {
                    if (_nodes[i].Children[j] > index)
                    {
                        _nodes[i].Children[j]--;
                    }
                }
            }

            // Open nodes also hold list positions in their Children, so they are shifted too.
            foreach (var parent in _parentNodes)
            {
                for (int i = 0; i < parent.Children.Count; i++)
                {
                    if (parent.Children[i] > index)
                        parent.Children[i]--;
                }
            }

            // remove it as root
            var removingNodesKey = new List<string>();
            foreach (var kvp in this._nodeGroupIndeces)
            {
                if (kvp.Value == index)
                {
                    this._nodeGroupIndeces.Remove(kvp.Key);
                    // Stopping right after the removal avoids enumerating a dictionary that has
                    // just changed.
                    break;
                }
            }
            foreach (var kvp in this._nodeGroupIndeces)
            {
                if (kvp.Value > index)
                {
                    removingNodesKey.Add(kvp.Key);
                }
            }
            // The keys were collected first, so values change only after enumeration has ended.
            foreach (var key in removingNodesKey)
            {
                _nodeGroupIndeces[key]--;
            }

            // Roots are adjusted before an emptied parent is removed, which shifts them again.
            RootsIndeces.Remove(index);
            for (int i = 0; i < this.RootsIndeces.Count; i++)
            {
                if (this.RootsIndeces[i] > index)
                {
                    this.RootsIndeces[i]--;
                }
            }

            var parentNode = node.Parent;

            // if parent group is empty, remove it as well
            if (parentNode != null && parentNode.IsEmpty)
            {
                // The parent is found again by reference to its name object, because its position
                // may have shifted. The child's transform is then multiplied by the removed
                // parent's.
                var tr = RemoveNode(_nodes.FindIndex(n => object.ReferenceEquals(n.NameCombined, node.Parent.NameCombined)));
                transform = transform.Multiply(tr);
            }

            return transform;
        }

        /// <summary>
        /// Changes the open top node, so a node must be open. The project name becomes an extra
        /// name part and the transform is replaced.
        /// </summary>
        public void UpdateLinkNode(string linkedProjectName, Transform transform)
        {
            var node = this._parentNodes.Peek();
            node.NameCombined.AddNameSpecifier(linkedProjectName);
            node.Transform = transform;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Counts stored nodes only; nodes still open on the stack are not included.
        /// </summary>
        public int Count
        {
            get
            {
                return _nodes.Count;
            }
        }
        #endregion

        #region Enumeration support
        public IEnumerator<NodeTemp> GetEnumerator()
        {
            return _nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion
    }
}
