/*
 * Collects mesh primitives per group name into Polymesh objects and computes per-axis bounds of
 * flat xyz float lists. Callers add geometry through AddPolymesh and read the grouped result from
 * Meshes.
 */
using System.Collections.Generic;

namespace GltfPluginsData.GltfExporterAPI
{
    class GltfHelper
    {
        public List<byte> BinaryBlobBytes = new List<byte>();
        public List<byte> PositionBuffer = new List<byte>();
        public List<byte> NormalBuffer;
        public List<byte> IndecesBuffer = new List<byte>();
        public List<byte> TexcoordBuffer;

        /// <summary>
        /// Keyed by group name, so every primitive added under one name ends up in the same
        /// Polymesh.
        /// </summary>
        public Dictionary<string, Polymesh> Meshes { get; }
        
        public GltfHelper()
        {
            Meshes = new Dictionary<string, Polymesh>();
        }

        /// <summary>
        /// Seeds the result with the first triple and then compares every third element per axis.
        /// The list needs at least three values and a length divisible by three, or indexing
        /// throws. Example: [1,5,2, 3,0,4] gives [3,5,4].
        /// </summary>
        public float[] MaxValueForVec3(List<float> list)
        {
            var result = new float[] {list[0], list[1], list[2]};
            for (var i = 3; i < list.Count; i += 3)
            {
                if (list[i] > result[0])
                    result[0] = list[i];
                if (list[i + 1] > result[1])
                    result[1] = list[i + 1];
                if (list[i + 2] > result[2])
                    result[2] = list[i + 2];
            }

            return result;
        }

        /// <summary>
        /// Mirrors MaxValueForVec3 with the same length rules; [1,5,2, 3,0,4] gives [1,0,2].
        /// </summary>
        public float[] MinValueForVec3(List<float> list)
        {
            var result = new float[]  { list[0], list[1], list[2] };
            for (var i = 3; i < list.Count; i += 3)
            {
                if (list[i] < result[0])
                    result[0] = list[i];
                if (list[i + 1] < result[1])
                    result[1] = list[i + 1];
                if (list[i + 2] < result[2])
                    result[2] = list[i + 2];
            }

            return result;
        }

        public void AddPolymesh(string groupName, string materialName, ushort[] indices, ushort verticesNumber,
            float[] vertices, float[] normals, float[] uvs)
        {
            // The first call for a name creates its Polymesh, and later calls append further
            // primitives to it.
            if (!Meshes.ContainsKey(groupName))
            {
                Meshes.Add(groupName, new Polymesh());
            }

            Meshes[groupName].Name = groupName;
            Meshes[groupName].AddPrimitive(materialName, indices, vertices, normals, uvs);

        }
    }
}
