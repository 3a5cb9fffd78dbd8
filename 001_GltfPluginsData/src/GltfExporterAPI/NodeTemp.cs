/*
 * Holds one scene node under construction: its name, an optional mesh index, a transform, a parent
 * link, and its children given as positions in the Nodes list. A node with neither a mesh nor
 * children counts as empty. Copy builds a fresh name from the category and id only, so specifiers
 * and omit flags are lost. It shares the same Children list object with the source and leaves
 * Parent unset.
 */
using GltfPluginsData.GltfExporterAPI.Schema;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace GltfPluginsData.GltfExporterAPI
{
    class NodeTemp
    {
        public NodeName NameCombined;
        public int? MeshIndex;
        public NodeTemp Parent;
        /// <summary>
        /// These are positions in the Nodes container's list, and Nodes shifts them whenever a
        /// stored node is removed.
        /// </summary>
        public List<int> Children;
        public Autodesk.Revit.DB.Transform Transform;
        public bool isInstance = false;

        public bool IsEmpty
        {
            get
            {
                return !MeshIndex.HasValue && Children.Count == 0;
            }
        }

        public NodeTemp(NodeName name)
        {
            this.NameCombined = new NodeName(name.Category, name.Id);
            this.Children = new List<int>();
        }

        public NodeTemp(string id, string category)
        {
            this.NameCombined = new NodeName(category, id);
            this.Children = new List<int>();
        }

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
