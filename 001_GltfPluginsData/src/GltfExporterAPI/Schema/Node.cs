using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    [Serializable]
    public class Node
    {
        public string name;
        public int? mesh;

        /// <summary>
        /// Indices of the child nodes. Never null; left out of the JSON while empty.
        /// </summary>
        public List<int> children = new List<int>();

        /// <summary>
        /// glTF allows either matrix (16 values, column-major) or rotation/scale/translation,
        /// not both. Null values are left out when the serializer ignores nulls.
        /// </summary>
        public float[] matrix;
        public float[] rotation;
        public float[] scale;
        public float[] translation;

        /// <summary>
        /// Marks a node that is some other node's child, so it is not listed as a scene root.
        /// </summary>
        [JsonIgnore] public bool IsChild { get; set; }

        public Node(string name)
        {
            this.name = name;
        }

        public Node(int meshIndex)
        {
            this.mesh = meshIndex;
        }

        public Node() { }

        public bool ShouldSerializechildren() { return children != null && children.Count > 0; }
    }
}
