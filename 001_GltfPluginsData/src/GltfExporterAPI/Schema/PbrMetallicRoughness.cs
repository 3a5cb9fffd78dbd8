using System;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    /// <summary>
    /// Null members are left out, so glTF's defaults apply (base colour white, metallic 1,
    /// roughness 1).
    /// </summary>
    [Serializable]
    public class PbrMetallicRoughness
    {
        /// <summary>
        /// In glTF these are four values, RGBA, each from 0 to 1.
        /// </summary>
        public float[] baseColorFactor;
        public MatTexture baseColorTexture;
        /// <summary>
        /// Nullable so that an unset factor stays null and is left out; a 0 would be written and
        /// would mean non-metallic or fully smooth instead of glTF's default 1.
        /// </summary>
        public float? metallicFactor;
        public float? roughnessFactor;
        public MatTexture metallicRoughnessTexture;

        public PbrMetallicRoughness(float[] baseColorFactor, MatTexture baseColorTexture, float? metallicFactor, float? roughnessFactor, MatTexture metallicRoughnessTexture)
        {
            this.baseColorFactor = baseColorFactor;
            this.baseColorTexture = baseColorTexture;
            this.metallicFactor = metallicFactor;
            this.roughnessFactor = roughnessFactor;
            this.metallicRoughnessTexture = metallicRoughnessTexture;
        }

        public PbrMetallicRoughness() { }
    }
}
