using System;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    /// <summary>
    /// A material's reference to a texture (glTF textureInfo).
    /// </summary>
    [Serializable]
    public class MatTexture
    {
        /// <summary>
        /// Index into the Textures list.
        /// </summary>
        public int index;

        /// <summary>
        /// Only set on normal textures; null is left out when the serializer ignores nulls.
        /// </summary>
        public float? scale;

        public MatTexture(int index)
        {
            this.index = index;
        }

        public MatTexture() { }
    }
}
