using System;
using System.Collections.Generic;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    [Serializable]
    public class Primitive
    {
        /// <summary>
        /// Attribute name such as "POSITION", "NORMAL" or "TEXCOORD_0" mapped to an accessor index.
        /// </summary>
        public Dictionary<string, int> attributes;

        /// <summary>
        /// Index of the accessor that holds the vertex indices.
        /// </summary>
        public int indices;

        /// <summary>
        /// Null means no material and is left out when the serializer ignores nulls.
        /// </summary>
        public int? material;

        public Primitive(Dictionary<string, int> attributes, int indices, int? material)
        {
            this.attributes = attributes;
            this.indices = indices;
            this.material = material;
        }

        public Primitive() { }
    }
}
