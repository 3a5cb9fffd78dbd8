using System;
using System.Collections.Generic;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    [Serializable]
    public class Scene
    {
        public string name;

        /// <summary>
        /// Indices of the root nodes. Never null; left out of the JSON while empty.
        /// </summary>
        public List<int> nodes = new List<int>();

        public Scene(string name)
        {
            this.name = name;
        }

        public Scene() { }

        public bool ShouldSerializenodes() { return nodes != null && nodes.Count > 0; }
    }
}
