/*
 * Extension methods that grow a glTF object graph in place. The methods that return an int return
 * the new item's position in its list, because glTF objects refer to each other by index: nodes to
 * meshes, meshes to accessors and materials, accessors to buffer views, buffer views to a buffer,
 * and textures to images. AddMeshes appends raw bytes to the helper's separate position, normal,
 * texcoord and index buffers and records accessors at offsets inside them. AddBufferViews then
 * lays those buffers end to end in one blob, and AddBuffer points every buffer view at a single
 * buffer. Materials must be added before AddMeshes runs, since primitives find their material by
 * name.
 */
using GltfPluginsData.GltfExporterAPI.Schema;
using Primitive = GltfPluginsData.GltfExporterAPI.Schema.Primitive;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GltfPluginsData.GltfExporterAPI
{
    internal static class GltfExt
    {
        #region Work methods
        /// <summary> Returns the added scene's index.</summary>
        public static int AddScene(this Gltf gltf, string name)
        {
            Scene scene = new Scene(name);
            gltf.Scenes.Add(scene);
            return gltf.Scenes.Count - 1;
        }

        /// <summary> Returns the added node's index.</summary>
        public static int AddRootNode(this Gltf gltf, string projectName, int sceneIndex = -1)
        {
            Node node = new Node(projectName);

            // A quaternion in glTF's [x, y, z, w] order that turns -90 degrees about X, mapping
            // Revit's Z-up axis onto glTF's Y-up. The scale of 0.3048 converts feet to meters.
            node.rotation = new float[] { 0.70710677f, 0f, 0f, -0.70710677f };
            node.scale = new float[] { 0.3048f, 0.3048f, 0.3048f };

            gltf.Nodes.Add(node);

            // -1 picks the most recently added scene.
            if (sceneIndex == -1)
            { sceneIndex = gltf.Scenes.Count - 1; }

            // The new node is the last one in Nodes, so Count - 1 is its index. The scene lists it
            // as one of its roots.
            gltf.Scenes[sceneIndex].nodes.Add(gltf.Nodes.Count - 1);

            return gltf.Nodes.Count - 1;
        }

        public static void AddNodes(this Gltf gltf, Nodes nodes, int rootNodeIndex)
        {
            // With no nodes, the empty root is removed, also from the scenes, and every later child
            // index is shifted down by one.
            if (nodes.Count == 0) 
            {
                gltf.Nodes.RemoveAt(rootNodeIndex);
                gltf.Scenes.ForEach(s => s.nodes.Remove(rootNodeIndex));
                for (int i = rootNodeIndex; i < gltf.Nodes.Count; i++)
                {
                    for (int j = 0; j < gltf.Nodes[i].children.Count; j++)
                    { gltf.Nodes[i].children[j] -= 1; }
                }
                return;
            }

            // Temporary nodes are numbered from 0 in their own list, and adding nodeStartIndex
            // turns those numbers into glTF indices. For example, with 5 nodes already present,
            // temporary node 2 becomes node 7, whether it is a root or a child.
            int nodeStartIndex = gltf.Nodes.Count;

            // The roots of the temporary tree hang under the project root node whose index
            // AddRootNode returned.
            foreach (var index in nodes.RootsIndeces)
            { gltf.Nodes[rootNodeIndex].children.Add(index + nodeStartIndex); }

            foreach (var nodeTemp in nodes)
            {
                var node = new Schema.Node(nodeTemp.NameCombined.ToString());

                nodeTemp.Transform.AssignToGltfNode(node);

                // MeshIndex is written unchanged, so it must already be an index into gltf.Meshes.
                node.mesh = nodeTemp.MeshIndex;

                if (nodeTemp.Children.Count > 0)
                {
                    foreach (var childIndex in nodeTemp.Children)
                    { node.children.Add(childIndex + nodeStartIndex); }
                }

                // Nodes are appended in the temporary list's order, which keeps the offset mapping
                // above valid.
                gltf.Nodes.Add(node);
            }
        }

        public static int AddAccessor(this Gltf gltf, Schema.Accessor accessor)
        {
            gltf.Accessors.Add(accessor);
            return gltf.Accessors.Count - 1;
        }

        public static int AddMesh(this Gltf gltf, Schema.Mesh mesh)
        {
            gltf.Meshes.Add(mesh);
            return gltf.Meshes.Count - 1;
        }
        #endregion

        #region Prep methods
        /// <summary> 
        /// Adds a new default scene and assigns all non-child nodes to it. 
        /// </summary>
        public static void AddScene(this Gltf gltf)
        {
            Scene scene = new Schema.Scene("Scene");
            gltf.Scenes.Add(scene);

            // The loop starts at the new scene's node count and lists every node from there on
            // that isn't flagged IsChild.
            for (int i = gltf.Scenes.Last().nodes.Count; i < gltf.Nodes.Count; i++)
            {
                if (!gltf.Nodes[i].IsChild)
                { gltf.Scenes.Last().nodes.Add(i); }
            }
        }

        /// <summary> Adds a root node and creates a node for every mesh that doesn't have one. </summary>
        public static void AddNodes(this Gltf gltf, bool scaleToMeters)
        {
            Node rootNode = new Node("Root");
            // Same Z-up to Y-up rotation as AddRootNode. The feet-to-meters scale is applied only
            // when scaleToMeters is true.
            rootNode.rotation = new float[] { 0.70710677f, 0f, 0f, -0.70710677f };
            if (scaleToMeters)
            { rootNode.scale = new float[] { 0.3048f, 0.3048f, 0.3048f }; }
            gltf.Nodes.Add(rootNode);

            for (int j = 0; j < gltf.Meshes.Count; j++)
            {
                // One child node per mesh, built from the mesh index j. The mesh's name moves to
                // the node, and the mesh is left unnamed.
                Node childTempNode = new Node(j);
                childTempNode.IsChild = true;
                childTempNode.name = gltf.Meshes[j].name;
                gltf.Meshes[j].name = string.Empty;
                gltf.Nodes.Add(childTempNode);
                // Children are added to Nodes[0], which is the root added above when Nodes was
                // empty on entry.
                gltf.Nodes[0].children.Add(gltf.Nodes.Count - 1);
            }
        }

        /// <summary>
        /// Connects buffer views with the buffer.
        /// </summary>
        public static void AddBuffer(this Gltf gltf, string fileName)
        {
            // Every existing buffer view is pointed at this new buffer, and its length is the sum
            // of theirs. For example, views of 120, 120 and 48 bytes give 288.
            gltf.Buffers.Add(new Schema.Buffer(fileName));
            int byteLength = 0;

            for (int i = 0; i < gltf.BufferViews.Count; i++)
            {
                gltf.BufferViews[i].buffer = gltf.Buffers.Count - 1;
                byteLength += gltf.BufferViews[i].byteLength;
            }

            gltf.Buffers.Last().byteLength = byteLength;
        }

        private static void AddBufferViews(this Gltf gltf, GltfHelper helper)
        {
            // Each byteOffset is the blob length read before that view's bytes are appended, so
            // the views lie end to end. For example, 36 bytes of positions sit at 0, 36 bytes of
            // normals at 36, 24 bytes of texcoords at 72 and the indices at 96. A stride of 12 is
            // three 4-byte floats; 8 is two.
            BufferView positionBufferView = new BufferView(BufferTarget.ARRAY_BUFFER)
            {
                byteStride = 12,
                byteOffset = helper.BinaryBlobBytes.Count,
                byteLength = helper.PositionBuffer.Count
            };
            helper.BinaryBlobBytes.AddRange(helper.PositionBuffer);
            gltf.BufferViews.Add(positionBufferView);

            // Normal and texcoord views exist only when the helper has those buffers. The order
            // position, normal, texcoord, indices is the one the accessor numbering in AddMeshes
            // expects.
            if (helper.NormalBuffer != null)
            {
                var normalBufferView = new BufferView(BufferTarget.ARRAY_BUFFER)
                {
                    byteStride = 12,
                    byteOffset = helper.BinaryBlobBytes.Count,
                    byteLength = helper.NormalBuffer.Count
                };
                helper.BinaryBlobBytes.AddRange(helper.NormalBuffer);
                gltf.BufferViews.Add(normalBufferView);
            }

            if (helper.TexcoordBuffer != null)
            {
                BufferView texcoordBufferView = new BufferView(BufferTarget.ARRAY_BUFFER)
                {
                    byteStride = 8,
                    byteOffset = helper.BinaryBlobBytes.Count,
                    byteLength = helper.TexcoordBuffer.Count
                };
                helper.BinaryBlobBytes.AddRange(helper.TexcoordBuffer);
                gltf.BufferViews.Add(texcoordBufferView);
            }

            // Index data gets the ELEMENT_ARRAY_BUFFER target and no stride.
            BufferView indicesBufferView = new BufferView(BufferTarget.ELEMENT_ARRAY_BUFFER)
            {
                byteOffset = helper.BinaryBlobBytes.Count,
                byteLength = helper.IndecesBuffer.Count
            };
            helper.BinaryBlobBytes.AddRange(helper.IndecesBuffer);
            gltf.BufferViews.Add(indicesBufferView);
        }

        public static void AddMeshes(this Gltf gltf, GltfHelper helper, GltfExportSettings settings)
        {
            // Each helper mesh becomes one glTF mesh, and each of its primitives becomes one glTF
            // primitive whose accessors are added in the order position, normal, texcoord,
            // indices.
            foreach (var pair in helper.Meshes)
            {
                var polymesh = pair.Value;
                List<Primitive> primitives = new List<Primitive>();

                foreach (var primitive in polymesh.Primitives)
                {
                    var primitiveValue = primitive.Value;
                    Dictionary<string, int> attribs = new Dictionary<string, int>();
                    // The first Accessor argument is counted in the order AddBufferViews adds its
                    // views: 0 for positions, then normals, then texcoords, with the index view
                    // one past the last. For example, with normals and a textured material, the
                    // indices use 3.
                    int vertexAttributesCount = 0;

                    int size = 0;
                    // writenCount is the buffer's byte length before this primitive's bytes, which
                    // is where its data starts inside that buffer. The out parameter of each
                    // Get...AsBytes call sets size.
                    int writenCount = helper.PositionBuffer.Count;
                    helper.PositionBuffer.AddRange(primitiveValue.GetVerticesAsBytes(out size));

                    // Bounds are computed over this primitive's vertices and are given only to the
                    // POSITION accessor.
                    float[] max = helper.MaxValueForVec3(primitiveValue.Vertices);
                    float[] min = helper.MinValueForVec3(primitiveValue.Vertices);

                    Accessor vertexAccessor = new Accessor(
                        vertexAttributesCount,
                        writenCount,
                        ComponentType.FLOAT,
                        size,
                        AccessorType.VEC3,
                        max,
                        min);

                    gltf.Accessors.Add(vertexAccessor);

                    attribs.Add("POSITION", gltf.Accessors.Count - 1);

                    if (helper.NormalBuffer != null)
                    {
                        writenCount = helper.NormalBuffer.Count;
                        helper.NormalBuffer.AddRange(primitiveValue.GetNormalsAsBytes(out size));

                        Accessor normalAccessor = new Accessor(
                            ++vertexAttributesCount,
                            writenCount,
                            ComponentType.FLOAT,
                            size,
                            AccessorType.VEC3);

                        gltf.Accessors.Add(normalAccessor);

                        attribs.Add("NORMAL", gltf.Accessors.Count - 1);
                    }

                    int? materialIndex = null;

                    // FindIndex returns -1 when no material name matches; such a primitive gets no
                    // material.
                    if (gltf.Materials.Any())
                    {
                        materialIndex = gltf.Materials.FindIndex(
                            mat => mat.name == primitive.Key);
                        if (materialIndex == -1) { materialIndex = null; }

                        // UVs are written only for a material with a texture. Otherwise, if the
                        // helper has a texcoord buffer, the count still steps past the texcoord
                        // view, so the index accessor follows it.
                        if (materialIndex.HasValue && gltf.Materials[materialIndex.Value].HasAnyTexture)
                        {
                            writenCount = helper.TexcoordBuffer.Count;
                            helper.TexcoordBuffer.AddRange(primitiveValue.GetUvsAsBytes(out size));

                            Accessor textCoordAccessor = new Accessor(
                                ++vertexAttributesCount,
                                writenCount,
                                ComponentType.FLOAT,
                                size,
                                AccessorType.VEC2);

                            gltf.Accessors.Add(textCoordAccessor);

                            attribs.Add("TEXCOORD_0", gltf.Accessors.Count - 1);
                        }
                        else if (helper.TexcoordBuffer != null)
                        { vertexAttributesCount++; }
                    }

                    writenCount = helper.IndecesBuffer.Count;
                    helper.IndecesBuffer.AddRange(primitiveValue.GetIndicesAsBytes(out size));

                    // Indices are stored as UNSIGNED_SHORT, 16 bits each, so an index above 65535
                    // can't be represented.
                    var indeceAccessor = new Accessor(
                        vertexAttributesCount + 1,
                        writenCount,
                        ComponentType.UNSIGNED_SHORT,
                        size,
                        AccessorType.SCALAR);

                    gltf.Accessors.Add(indeceAccessor);

                    int indicesAccessorIndex = gltf.Accessors.Count - 1;

                    Primitive primitiveVal =
                        new Primitive(attribs, indicesAccessorIndex, materialIndex);

                    primitives.Add(primitiveVal);
                }

                // Every occurrence of MeshGroupSuffix ("_C" by default) is removed from the mesh
                // name.
                var mesh = new Schema.Mesh(polymesh.Name.Replace(settings.MeshGroupSuffix, ""), primitives);
                gltf.Meshes.Add(mesh);
            }

            // Buffer views are built once, after all meshes, from the complete buffers.
            gltf.AddBufferViews(helper);
        }

        public static int AddMaterial(this Gltf gltf,
            string materialName,
            float[] rgba,
            bool doubleSided)
        {
            var pbmr = new PbrMetallicRoughness(
                rgba,
                null,
                null,
                null,
                null);

            var material = new Material(
                materialName,
                pbmr,
                doubleSided,
                null,
                null,
                null);

            // Alpha below 1 selects BLEND; otherwise alphaMode stays as the Material constructor
            // set it. rgba must hold at least four values here.
            if (rgba[3] < 1.0f)
            { material.alphaMode = AlphaMode.BLEND.ToString(); }

            gltf.Materials.Add(material);

            return gltf.Materials.Count - 1;
        }

        public static int AddMaterial(this Gltf gltf,
            string materialName,
            float[] rgba,
            bool doubleSided,
            int? baseTextureIndex,
            float? met,
            float? rough,
            int? metRoughTextureIndex,
            int? normalTextureIndex,
            float[] emissive,
            int? emissiveTextureIndex)
        {
            MatTexture baseTexture = null;
            // Each optional texture index is wrapped in a MatTexture only when it has a value;
            // missing ones stay null.
            if (baseTextureIndex.HasValue)
            { baseTexture = new MatTexture(baseTextureIndex.Value); }

            MatTexture metalRoughTexture = null;
            if (metRoughTextureIndex.HasValue)
            { metalRoughTexture = new MatTexture(metRoughTextureIndex.Value); }

            var pbmr = new PbrMetallicRoughness(
                rgba,
                baseTexture,
                met,
                rough,
                metalRoughTexture);

            MatTexture normalTexture = null;
            if (normalTextureIndex.HasValue)
            { normalTexture = new MatTexture(normalTextureIndex.Value); }

            MatTexture emissiveTexture = null;
            if (emissiveTextureIndex.HasValue)
            { emissiveTexture = new MatTexture(emissiveTextureIndex.Value); }

            var material = new Material(
                materialName,
                pbmr,
                doubleSided,
                normalTexture,
                emissive,
                emissiveTexture);

            // Unlike the overload above, this one accepts a null rgba and then leaves alphaMode as
            // the constructor set it.
            if (rgba != null && rgba[3] < 1.0f)
            { material.alphaMode = AlphaMode.BLEND.ToString(); }

            gltf.Materials.Add(material);

            return gltf.Materials.Count - 1;
        }

        public static int AddTexture(this Gltf gltf, string fileName)
        {
            // The path is relative to the .gltf and points into the Textures subfolder that the
            // settings' TemporaryTexturesFolder creates next to it.
            Schema.Image img = new Schema.Image(
                "Textures/" + fileName);

            // Contains and IndexOf use the equality of Image and Texture, so a repeated file name
            // reuses the earlier entries only if those types compare by value. The texture's
            // position in Textures is returned.
            if (!gltf.Images.Contains(img))
            { gltf.Images.Add(img); }

            Schema.Texture texture = new Schema.Texture(gltf.Images.IndexOf(img));

            if (!gltf.Textures.Contains(texture))
            { gltf.Textures.Add(texture); }

            return gltf.Textures.IndexOf(texture);
        }
        #endregion
    }
}
