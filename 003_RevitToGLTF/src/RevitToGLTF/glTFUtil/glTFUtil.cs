/*
 * Plain data classes shaped like the glTF 2.0 JSON layout, meant for Newtonsoft serialization,
 * with the accessor, buffer view and material types taken from the GltfPluginsData schema. Objects
 * refer to each other by integer positions in the root's lists rather than by reference, so the
 * order of items in a list must not change once indices are handed out. The file also holds the
 * glTF numeric constants for component types and buffer targets, a geometry accumulator and a
 * wrapper for component JSON.
 */
using Autodesk.Revit.DB;
using GltfPluginsData.GltfExporterAPI.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitShared.UtilityHelpers;
using SharpGLTF.Schema2;
using System;
using System.Collections.Generic;
using System.Reflection;
using glTFAccessor = GltfPluginsData.GltfExporterAPI.Schema.Accessor;
using glTFBufferView = GltfPluginsData.GltfExporterAPI.Schema.BufferView;
using glTFMaterial = GltfPluginsData.GltfExporterAPI.Schema.Material;

#region 生成Gltf文件结构体

namespace RevitToGLTF.glTFUtil
{
    /// <summary>
    /// For example, a node with mesh 2 refers to meshes[2], and a primitive with material 0 refers
    /// to materials[0].
    /// </summary>
    public struct glTF
    {
        public glTFVersion asset;
        public List<glTFScene> scenes;
        public List<glTFNode> nodes;
        public List<glTFMesh> meshes;
        public List<glTFBuffer> buffers;
        public List<glTFBufferView> bufferViews;
        public List<glTFAccessor> accessors;
        public List<glTFMaterial> materials;
        public List<glTFTexture> textures;
        public List<glTFImage> images;
        public List<glTFSampler> samplers;
    }
    public class glTFVersion
    {
        /// <summary>
        /// The glTF specification version the file follows.
        /// </summary>
        public string version = "2.0";
    }
    public class glTFScene
    {
        public List<int> nodes = new List<int>();
    }
    public class glTFNode
    {

        public string name { get; set; }
        private int? _mesh;
        /// <summary>
        /// Nullable, so a node without geometry, such as a pure grouping node, can leave mesh
        /// unset.
        /// </summary>
        public int? mesh { get => _mesh; set => _mesh = value; }
        public List<double> rotation { get; set; }
        public List<double> translation { get; set; }
        public List<double> matrix { get; set; }
        public List<int> children { get; set; }
        /// <summary>
        /// Starts at -1 until a Revit element id is assigned.
        /// </summary>
        public int revitId = -1;
    }
    public class glTFMesh
    {
        public List<glTFMeshPrimitive> primitives { get; set; }
    }
    public class glTFMeshPrimitive
    {
        //默认为 4（TRIANGLES）
        public int mode { get; set; } = 4;
        /// <summary>
        /// 索引
        /// </summary>
        public int indices { get; set; }
        //对象类型
        public glTFAttribute attributes { get; set; } = new glTFAttribute();
        private int? _material;
        /// <summary>
        /// An index into the root materials list; null leaves the primitive without a material.
        /// </summary>
        public int? material { get => _material; set => _material = value; }
    } 
    public class glTFAttribute
    {
        /// <summary>
        /// An index into the accessors list for the vertex positions.
        /// </summary>
        public int POSITION { get; set; }
        //贴图坐标
        public int? TEXCOORD_0 { get; set; }
    }
    public class glTFBuffer
    {
        public string uri { get; set; }
        /// <summary>
        /// Declared as int, so a single buffer can describe at most 2,147,483,647 bytes.
        /// </summary>
        public int byteLength { get; set; }
    }

    public class glTFbaseColorTexture
    {
        private int? _index;
        public int? index { get => _index; set => _index = value; }
    }
    public class glTFTexture
    {
        private int? _source;
        /// <summary>
        /// source indexes the images list and sampler indexes the samplers list.
        /// </summary>
        public int? source { get => _source; set => _source = value; }
        private int? _sampler;
        public int? sampler { get => _sampler; set => _sampler = value; }
    }
    public class glTFImage
    {
        public string uri { get; set; }
    }
    /// <summary>
    /// A glTF sampler left at glTF's default filters and wrapping.
    /// </summary>
    public class glTFSampler
    {
    }
    /// <summary>
    /// The glTF componentType codes; 5124 (signed int) is absent because glTF does not allow it.
    /// </summary>
    public enum ComponentType
    {
        BYTE = 5120,
        UNSIGNED_BYTE = 5121,
        SHORT = 5122,
        UNSIGNED_SHORT = 5123,
        UNSIGNED_INT = 5125,
        FLOAT = 5126
    }
    public enum Targets
    {
        /// <summary>
        /// ARRAY_BUFFER marks vertex attribute data, and ELEMENT_ARRAY_BUFFER marks index data.
        /// </summary>
        ARRAY_BUFFER = 34962,
        ELEMENT_ARRAY_BUFFER = 34963,
    }
    public class GeometryData
    {
        /// <summary>
        /// Vertices and uvs are held as strings while normals are held as doubles.
        /// </summary>
        public List<string> vertices = new List<string>();
        public List<double> normals = new List<double>();
        public List<string> uvs = new List<string>();
        public List<int> index = new List<int>();
    }
    /// <summary>
    /// Imported statically by App, which takes nothing from it.
    /// </summary>
    public static class Exporter
    {
    }
    /// <summary>
    /// Serializes to the shape {"objects":{"components":[...]}}.
    /// </summary>
    public struct MainJson
    {
        public JsonObjects objects;
    }
    public class JsonObjects
    {
        public List<JsonComponents> components;
    }
}
#endregion
