/*
 * Accumulates the indices, positions, normals and UVs of one material's primitive over several
 * submeshes and turns each list into raw bytes for a buffer. AddToPrimitive offsets each new batch
 * of indices past the highest stored index, so they point at the vertices appended with them. Each
 * byte method reports an element count for the accessor alongside the bytes. Normals or UVs that
 * were never added come back as null with a count of 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GltfPluginsData.GltfExporterAPI
{
    class PrimitiveTemp
    {
        public List<ushort> Indices;
        public List<float> Vertices;
        public List<float> Normals;
        public List<float> Uvs;

        public PrimitiveTemp()
        {
            Indices = new List<ushort>();
            Vertices = new List<float>();
            Normals = new List<float>();
            Uvs = new List<float>();
        }

        /// <summary>
        /// The incoming indices array is changed in place, so the caller sees the offset values
        /// afterwards. Normals and UVs are optional on each call.
        /// </summary>
        public void AddToPrimitive(ushort[] indices, float[] vertices, float[] normals, float[] uvs)
        {
            // Accounting for indices increase over several submeshes 
            ushort increment = 0;
            if (Indices.Count > 0)
            {
                // Example: stored max index 5 and incoming indices 0,1,2 become 6,7,8. A sum
                // above 65535 throws.
                increment = checked((ushort)(this.Indices.Max() + 1));
            }

            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = checked((ushort)(indices[i] + increment));
            }

            Indices.AddRange(indices);
            Vertices.AddRange(vertices);
            if (normals != null)
            {
                Normals.AddRange(normals);
            }
            
            if (uvs != null)
            {
                Uvs.AddRange(uvs);
            }
        }

        /// <summary>
        /// The count is the number of indices, and each index is copied as two bytes in the
        /// platform's byte order.
        /// </summary>
        public byte[] GetIndicesAsBytes(out int count)
        {
            count = Indices.Count;
            byte[] result = new byte[Indices.Count * 2]; // 1 ushort = 2 bytes
            Buffer.BlockCopy(Indices.ToArray(), 0, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// The count is the number of vertices at three floats each: 12 floats give a count of 4
        /// and a 48-byte array.
        /// </summary>
        public byte[] GetVerticesAsBytes(out int count)
        {
            count = Vertices.Count / 3;
            byte[] result = new byte[Vertices.Count * 4]; // 1 float = 4 bytes
            Buffer.BlockCopy(Vertices.ToArray(), 0, result, 0, result.Length);
            return result;
        }

        public byte[] GetNormalsAsBytes(out int count)
        {
            count = 0;
            byte[] result;
            if (Normals.Count == 0)
            {
                result = null;
            }
            else
            {
                count = Normals.Count / 3;
                result = new byte[Normals.Count * 4]; // 1 float = 4 bytes
                Buffer.BlockCopy(Normals.ToArray(), 0, result, 0, result.Length);
            }
            return result;
        }

        /// <summary>
        /// UVs are pairs, so 8 floats give a count of 4 and 32 bytes.
        /// </summary>
        public byte[] GetUvsAsBytes(out int count)
        {
            count = 0;
            byte[] result;
            if (Uvs.Count == 0)
            {
                result = null;
            }
            else
            {
                count = Uvs.Count / 2;
                result = new byte[Uvs.Count * 4]; // 1 float = 4 bytes
                Buffer.BlockCopy(Uvs.ToArray(), 0, result, 0, result.Length);
            }
            return result;
        }
    }
}
