using System;
using Newtonsoft.Json;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    [Serializable]
    public class Material
    {
        public string name;
        public PbrMetallicRoughness pbrMetallicRoughness;
        public MatTexture normalTexture;
        public MatTexture emissiveTexture;
        public float[] emissiveFactor;

        /// <summary>
        /// Holds an AlphaMode name; null is left out, which glTF reads as "OPAQUE".
        /// </summary>
        public string alphaMode;
        public bool doubleSided;

        /// <summary>
        /// { scaleX, scaleY, angle in radians } applied to texture coordinates on export. Not
        /// written to the JSON.
        /// </summary>
        [JsonIgnore] public float[] UvMatrix { get; set; }

        /// <summary>
        /// True if the base colour, metallic-roughness, normal or emissive texture is set.
        /// </summary>
        [JsonIgnore]
        public bool HasAnyTexture
        {
            get
            {
                return pbrMetallicRoughness?.baseColorTexture != null
                    || pbrMetallicRoughness?.metallicRoughnessTexture != null
                    || normalTexture != null
                    || emissiveTexture != null;
            }
        }

        public Material(string name, PbrMetallicRoughness pbrMetallicRoughness, bool doubleSided, MatTexture normalTexture, float[] emissiveFactor, MatTexture emissiveTexture)
        {
            this.name = name;
            this.pbrMetallicRoughness = pbrMetallicRoughness;
            this.doubleSided = doubleSided;
            this.normalTexture = normalTexture;
            this.emissiveFactor = emissiveFactor;
            this.emissiveTexture = emissiveTexture;
        }

        public Material() { }
    }
}
