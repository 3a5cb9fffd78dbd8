using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    /// <summary>
    /// Root of a glTF 2.0 document. The lists are created empty and are read in PascalCase, but
    /// written with the lower-case glTF keys. Empty lists are left out, because glTF arrays must
    /// have at least one item.
    /// </summary>
    [Serializable]
    public class Gltf
    {
        public Asset asset = new Asset();

        private int? _scene;

        /// <summary>
        /// Index of the scene to show. When it is not set, 0 is written as soon as a scene exists.
        /// </summary>
        public int? scene
        {
            get { return _scene ?? (Scenes != null && Scenes.Count > 0 ? 0 : (int?)null); }
            set { _scene = value; }
        }

        [JsonProperty("scenes")] public List<Scene> Scenes { get; set; } = new List<Scene>();
        [JsonProperty("nodes")] public List<Node> Nodes { get; set; } = new List<Node>();
        [JsonProperty("meshes")] public List<Mesh> Meshes { get; set; } = new List<Mesh>();
        [JsonProperty("materials")] public List<Material> Materials { get; set; } = new List<Material>();
        [JsonProperty("textures")] public List<Texture> Textures { get; set; } = new List<Texture>();
        [JsonProperty("images")] public List<Image> Images { get; set; } = new List<Image>();
        [JsonProperty("accessors")] public List<Accessor> Accessors { get; set; } = new List<Accessor>();
        [JsonProperty("bufferViews")] public List<BufferView> BufferViews { get; set; } = new List<BufferView>();
        [JsonProperty("buffers")] public List<Buffer> Buffers { get; set; } = new List<Buffer>();

        public Gltf() { }

        // Newtonsoft calls these by name to leave empty lists out of the JSON.
        public bool ShouldSerializeScenes() { return Scenes != null && Scenes.Count > 0; }
        public bool ShouldSerializeNodes() { return Nodes != null && Nodes.Count > 0; }
        public bool ShouldSerializeMeshes() { return Meshes != null && Meshes.Count > 0; }
        public bool ShouldSerializeMaterials() { return Materials != null && Materials.Count > 0; }
        public bool ShouldSerializeTextures() { return Textures != null && Textures.Count > 0; }
        public bool ShouldSerializeImages() { return Images != null && Images.Count > 0; }
        public bool ShouldSerializeAccessors() { return Accessors != null && Accessors.Count > 0; }
        public bool ShouldSerializeBufferViews() { return BufferViews != null && BufferViews.Count > 0; }
        public bool ShouldSerializeBuffers() { return Buffers != null && Buffers.Count > 0; }
    }
}
