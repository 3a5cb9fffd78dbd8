using System;
using System.Collections.Generic;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    [Serializable]
    public class Mesh
    {
        public string name;

        /// <summary>
        /// Created empty, so primitives can be added right after the parameterless constructor.
        /// </summary>
        public List<Primitive> primitives = new List<Primitive>();

        public Mesh(string name, List<Primitive> primitives)
        {
            this.name = name;
            this.primitives = primitives ?? new List<Primitive>();
        }

        public Mesh() { }
    }
}
