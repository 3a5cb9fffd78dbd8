/*
 * Models one glTF binary buffer built from four buffer views: positions, normals, texture
 * coordinates and indices. GetBytes lays the views out back to back in that order and skips
 * normals or UVs when they are not requested. As it goes, it writes the starting offset of each
 * view it includes, while the positions view keeps offset 0.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    [Serializable]
    public class Buffer
    {
        public string uri;
        public int byteLength;
        [JsonIgnore] public BufferView IndecesBuffer { get; set; }
        [JsonIgnore] public BufferView PositionsBuffer { get; set; }
        [JsonIgnore] public BufferView NormalsBuffer { get; set; }
        [JsonIgnore] public BufferView TexcoordsBuffer { get; set; }

        public Buffer(string uri)
        {
            if (!uri.EndsWith(".bin"))
            {
                uri += ".bin";
            }
            this.uri = uri;
            // Strides are element sizes: three 4-byte floats take 12 bytes and two take 8. The
            // index view sets no stride.
            PositionsBuffer = new BufferView(BufferTarget.ARRAY_BUFFER, 12);
            NormalsBuffer = new BufferView(BufferTarget.ARRAY_BUFFER, 12);
            TexcoordsBuffer = new BufferView(BufferTarget.ARRAY_BUFFER, 8);
            IndecesBuffer = new BufferView(BufferTarget.ELEMENT_ARRAY_BUFFER);
        }

        public Buffer() { }

        /// <summary>
        /// Example: 120 bytes of positions, 120 of normals and no UVs put the normals at offset 120
        /// and the indices at 240.
        /// </summary>
        public List<byte> GetBytes(bool includingNormals, bool includingUvs)
        {
            byteLength = PositionsBuffer.byteLength + NormalsBuffer.byteLength + TexcoordsBuffer.byteLength + IndecesBuffer.byteLength;
            List<byte> byteList = new List<byte>(byteLength);

            byteList.AddRange(PositionsBuffer.GetBytes());
            if (includingNormals)
            {
                this.NormalsBuffer.byteOffset = byteList.Count;
                byteList.AddRange(NormalsBuffer.GetBytes());
            }
            if (includingUvs)
            {
                this.TexcoordsBuffer.byteOffset = byteList.Count;
                byteList.AddRange(TexcoordsBuffer.GetBytes());
            }

            this.IndecesBuffer.byteOffset = byteList.Count;
            byteList.AddRange(IndecesBuffer.GetBytes());
            return byteList;
        }
    }
}
