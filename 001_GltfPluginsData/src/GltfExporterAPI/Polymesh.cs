using GltfPluginsData.GltfExporterAPI.Schema;
using System.Collections.Generic;

namespace GltfPluginsData.GltfExporterAPI
{
    /// <summary>
    /// This class incapsulates operations of mesh constructuon. 
    /// It can auto detect submeshes based on the supplied material name and construct proper multi-material models.
    /// </summary>
    class Polymesh
    {

        public string Name { get; set; }

        public Dictionary<string, PrimitiveTemp> Primitives { get; }

        public int VerticesNumber { get; private set; }
        
        public Polymesh()
        {
            Primitives = new Dictionary<string, PrimitiveTemp>();
        }

        /// <summary>
        /// Material name picks the primitive, so several calls with the same material are merged
        /// into one.
        /// </summary>
        public void AddPrimitive(string materialName, ushort[] indices, float[] vertices, float[] normals, float[] uvs)
        {
            if (!Primitives.ContainsKey(materialName))
            {
                Primitives.Add(materialName, new PrimitiveTemp());
            }
            Primitives[materialName].AddToPrimitive(indices, vertices, normals, uvs);
            // Counts every vertex ever added, across all primitives.
            VerticesNumber += vertices.Length / 3;
        }
    }
}
