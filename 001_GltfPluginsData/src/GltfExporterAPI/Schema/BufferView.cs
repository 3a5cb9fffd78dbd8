/*
 * Collects raw bytes from accessors and keeps byteLength equal to their total. GetBytes returns
 * the list itself rather than a copy, and only the constructor that takes a target creates that
 * list.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    [Serializable]
    public class BufferView
    {
        public int buffer;
        public int byteOffset;
        public int byteLength;
        public int? byteStride;
        public BufferTarget target;

        private List<byte> _bytes;

        public BufferView() { }

        public BufferView(BufferTarget target, int? byteStride = null)
        {
            this.target = target;
            this.byteStride = byteStride;
            this._bytes = new List<byte>();
        }

        public void AddBytes(IAccessor accessor)
        {
            var bytes = accessor.GetBytes();
            _bytes.AddRange(bytes);
            byteLength += bytes.Length;
        }

        public List<byte> GetBytes()
        {
            return _bytes;
        }
    }
}
