/*
 * Describes one glTF accessor: which buffer view it reads, where it starts, its component and
 * element types, how many elements it holds and optional bounds. Field names match the lowercase
 * JSON names, and the converter writes the type enum as its name text.
 */
using System;
using Newtonsoft.Json;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    [Serializable]
    public class Accessor
    {
        public int bufferView;
        public int byteOffset;
        public ComponentType componentType;
        public int count;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public AccessorType type;

        public float[] max;
        public float[] min;

        public Accessor(int bufferViewIndex, int byteOffset, ComponentType componentType, int count, AccessorType type, float[] max = null, float[] min =  null)
        {
            this.bufferView = bufferViewIndex;
            this.byteOffset = byteOffset;
            this.componentType = componentType;
            this.count = count;
            this.type = type;
            this.max = max;
            this.min = min;
        }

        public Accessor() {}
    }
}
