/*
 * Builds a glTF document from exporter data by appending scenes, nodes, meshes, accessors, buffer
 * views, one buffer, materials and textures to the lists on a Gltf object. Most Add methods return
 * the new element's position in its list, and other glTF objects refer to it by that position.
 * AddMeshes turns each grouped polymesh's primitives into bytes in the helper's per-kind buffers,
 * with one accessor each. It then packs those buffers into BinaryBlobBytes, one buffer view per
 * kind, and AddBuffer points every view at a single new buffer. Materials must be added before
 * AddMeshes, which looks them up by name, and AddBuffer must run after it.
 */
using System.Collections.Generic;
using System.Linq;
using GltfPluginsData.GltfExporterAPI.Schema;
namespace TELSALIA.Revit.GltfExporterAPI
{
  internal static class GltfExt
  {
    /// <summary>
    /// Adds the scene.
    /// </summary>
    /// <returns>The scene.</returns>
    /// <param name="gltf">Gltf.</param>
    /// <param name="name">Name.</param>
    public static int AddScene(this Gltf gltf, string name)
    {
      // The returned position is what AddRootNode later accepts as sceneIndex.
      Scene scene = new Scene(name);
      gltf.Scenes.Add(scene);
      // return the index
      return gltf.Scenes.Count - 1;
    }

    /// <summary>
    /// Adds the root node.
    /// </summary>
    /// <returns>The root node.</returns>
    /// <param name="gltf">Gltf.</param>
    /// <param name="projectName">Name.</param>
    /// <param name="sceneIndex">Scene index.</param>
    public static int AddRootNode(this Gltf gltf, string projectName, int sceneIndex = -1)
    {
      // The root carries the axis and unit change for its whole subtree: the (x, y, z, w)
      // quaternion is a -90° turn about X, so Revit's Z-up becomes glTF's Y-up, and 0.3048
      // converts feet to metres.
      Node node = new Node(projectName);
      // Rotation
      node.rotation = new float[4] { 0.7071068f, 0f, 0f, -0.7071068f };
      node.scale = new float[3] { 0.3048f, 0.3048f, 0.3048f };
      gltf.Nodes.Add(node);

      // -1 picks the most recently added scene; if there is no scene, the index stays -1 and the
      // lookup throws.
      if (sceneIndex == -1)
      {
        sceneIndex = gltf.Scenes.Count - 1;
      }
      gltf.Scenes[sceneIndex].nodes.Add(gltf.Nodes.Count - 1);

      // Return the index
      return gltf.Nodes.Count - 1;
    }

    /// <summary>
    /// Adds the nodes.
    /// </summary>
    /// <param name="gltf">Gltf.</param>
    /// <param name="nodes">nodes.</param>
    /// <param name="rootNodeIndex">Nodes index.</param>
    public static void AddNodes(this Gltf gltf, Nodes nodes, int rootNodeIndex)
    {
      // With nothing to add, the root node is removed instead of left empty, and so is its entry in
      // the scenes; every later node shifts down by one, so child indices pointing past the root
      // are decremented to stay valid.
      if (nodes.Count == 0)
      {
        gltf.Nodes.RemoveAt(rootNodeIndex);
        gltf.Scenes.ForEach(scene => scene.nodes.Remove(rootNodeIndex));
        for (int i = rootNodeIndex; i < gltf.Nodes.Count; i++)
        {
          for (int ii = 0; ii < gltf.Nodes[i].children.Count; ii++)
          {
              gltf.Nodes[i].children[ii]--;
          }
        }
        return;
      }
      
      // Child indices inside the node collection count from zero, so each is shifted by the number
      // of glTF nodes already present; e.g. with only the root at 0, a collection root 0 with
      // children {1, 2} becomes root child 1 and node children {2, 3}.
      int nodesIndexOffset = gltf.Nodes.Count;
      
      foreach (int rootIndex in nodes.RootsIndeces)
      {
        gltf.Nodes[rootNodeIndex].children.Add(rootIndex+nodesIndexOffset);
      }

      // The shifted indices hold only if enumeration yields the nodes in the order their indices
      // refer to.
      foreach (NodeTemp n in nodes)
      {
        Node node = new Node(n.NameCombined.ToString());
        n.Transform.AssignToGltfNode(node);
        node.mesh = n.MeshIndex;
        if (n.Children.Count > 0)
        {
          foreach (int ind in n.Children)
          {
            node.children.Add(ind+nodesIndexOffset);
          }
        }
        gltf.Nodes.Add(node);
      }
    }

    /// <summary>
    /// Adds the accessor.
    /// </summary>
    /// <returns>The accessor.</returns>
    /// <param name="gltf">Gltf.</param>
    /// <param name="accessor">Accessor.</param>
    public static int AddAccessor(this Gltf gltf, Accessor accessor)
    {
      gltf.Accessors.Add(accessor);
      return gltf.Accessors.Count - 1;
    }

    /// <summary>
    /// Adds the mesh.
    /// </summary>
    /// <returns>The mesh.</returns>
    /// <param name="gltf">Gltf.</param>
    /// <param name="mesh">Mesh.</param>
    public static int AddMesh(this Gltf gltf, Mesh mesh)
    {
      gltf.Meshes.Add(mesh);
      return gltf.Meshes.Count - 1;
    }

    /// <summary>
    /// Creates a scene named "Scene" that lists every node not flagged IsChild; after
    /// AddNodes(bool), which flags each mesh node, that leaves the root and any other unflagged
    /// nodes.
    /// </summary>
    public static void AddScene(this Gltf gltf)
    {
      Scene scene = new Scene("Scene");
      gltf.Scenes.Add(scene);

      // The scan starts at the new scene's own node count and checks each later node position.
      for (int i = gltf.Scenes.Last().nodes.Count; i < gltf.Nodes.Count; i++)
      {
        if (!gltf.Nodes[i].IsChild)
        {
          gltf.Scenes.Last().nodes.Add(i);
        }
      }
    }

    /// <summary>
    /// Builds a flat tree: one root plus one child node per mesh, in mesh order.
    /// </summary>
    public static void AddNodes(this Gltf gltf, bool scaleToMeters)
    {
      Node rootNode = new Node("Root");
      rootNode.rotation = new float[4] { 0.7071068f, 0f, 0f, -0.7071068f };
      // Without scaling, only the Z-up to Y-up rotation is applied.
      if (scaleToMeters)
      {
        rootNode.scale = new float[3] { 0.3048f, 0.3048f, 0.3048f };
      }
      gltf.Nodes.Add(rootNode);

      for (int i = 0; i < gltf.Meshes.Count; i++)
      {
        Node node = new Node(i);
        node.IsChild = true;
        // The mesh name moves onto its node, and the mesh keeps an empty name.
        node.name = gltf.Meshes[i].name;
        gltf.Meshes[i].name = string.Empty;
        gltf.Nodes.Add(node);
        // Children are attached to position 0, which is the new root only if the node list was
        // empty before this call.
        gltf.Nodes[0].children.Add(gltf.Nodes.Count - 1);
      }
    }

    /// <summary>
    /// Every existing buffer view is pointed at the new buffer, and the buffer's length is the sum
    /// of the view lengths.
    /// </summary>
    public static void AddBuffer(this Gltf gltf, string fileName)
    {
      Buffer buffer = new Buffer(fileName);
      gltf.Buffers.Add(buffer);

      int totalBufferByteLength = 0;
      for (int i = 0; i < gltf.BufferViews.Count; i++)
      {
        gltf.BufferViews[i].buffer = gltf.Buffers.Count - 1;

        // For example, views of 48, 48 and 12 bytes give a buffer of 108 bytes. This equals the
        // blob size when the blob holds only those views.
        totalBufferByteLength += gltf.BufferViews[i].byteLength;
      }

      gltf.Buffers.Last().byteLength = totalBufferByteLength;
    }

    /// <summary>
    /// Copies each per-kind buffer into the blob one after another, so each view's byteOffset is
    /// the blob size before the append. The views are added in the order positions, normals,
    /// texcoords, then indices.
    /// </summary>
    private static void AddBufferViews(this Gltf gltf, GltfHelper helper)
    {
      // Positions
      BufferView positionBufferView = new BufferView(BufferTarget.ARRAY_BUFFER);
      positionBufferView.byteStride = 3 * 4; // 3 * float32 (vec3)
      // For example, a 120-byte position buffer puts the normal view at offset 120.
      positionBufferView.byteOffset = helper.BinaryBlobBytes.Count;
      positionBufferView.byteLength = helper.PositionBuffer.Count;
      helper.BinaryBlobBytes.AddRange(helper.PositionBuffer);
      gltf.BufferViews.Add(positionBufferView);

      // Normals
      if (helper.NormalBuffer != null)
      {
        BufferView normalBufferView = new BufferView(BufferTarget.ARRAY_BUFFER);
        normalBufferView.byteStride = 3 * 4;
        normalBufferView.byteOffset = helper.BinaryBlobBytes.Count;
        normalBufferView.byteLength = helper.NormalBuffer.Count;
        helper.BinaryBlobBytes.AddRange(helper.NormalBuffer);
        gltf.BufferViews.Add(normalBufferView);
      }

      // Uvs
      if (helper.TexcoordBuffer != null)
      {
        BufferView uvBufferView = new BufferView(BufferTarget.ARRAY_BUFFER);
        uvBufferView.byteStride = 2 * 4;
        uvBufferView.byteOffset = helper.BinaryBlobBytes.Count;
        uvBufferView.byteLength = helper.TexcoordBuffer.Count;
        helper.BinaryBlobBytes.AddRange(helper.TexcoordBuffer);
        gltf.BufferViews.Add(uvBufferView);
      }

      // Indeces
      BufferView indicesBufferView = new BufferView(BufferTarget.ELEMENT_ARRAY_BUFFER);
      // Index data is not interleaved, so this view gets no byteStride.
      indicesBufferView.byteOffset = helper.BinaryBlobBytes.Count;
      indicesBufferView.byteLength = helper.IndecesBuffer.Count;
      helper.BinaryBlobBytes.AddRange(helper.IndecesBuffer);
      gltf.BufferViews.Add(indicesBufferView);
    }

    /// <summary>
    /// Each primitive appends its data to the helper's buffers. Each accessor's byteOffset is that
    /// buffer's length before the append, so it is relative to the buffer view that AddBufferViews
    /// later builds from that buffer.
    /// </summary>
    public static void AddMeshes(this Gltf gltf, GltfHelper helper, GltfExportSettings settings)
    {
      foreach (var meshName in helper.Meshes)
      {
        Polymesh meshTemp = meshName.Value;
        List<Primitive> primitives = new List<Primitive>();

        foreach (var primitive in meshTemp.Primitives)
        {
          PrimitiveTemp primitiveTemp = primitive.Value;
          Dictionary<string, int> attributes = new Dictionary<string, int>();
          int stride = 0;

          #region Vertices Accessor
          // Vertices
          int byteOffset = helper.PositionBuffer.Count;
          int count;
          // For example, a first primitive with 4 vertices writes 48 bytes, so the next
          // primitive's position accessor starts at 48; min and max are per-axis bounds of the raw
          // vertex floats.
          helper.PositionBuffer.AddRange(primitiveTemp.GetVerticesAsBytes(out count));
          // Compute vertices extents
          float[] max = helper.MaxValueForVec3(primitiveTemp.Vertices);
          float[] min = helper.MinValueForVec3(primitiveTemp.Vertices);

          // Create Accessor
          Accessor verticesAccessor = new Accessor(stride, byteOffset, ComponentType.FLOAT, count, AccessorType.VEC3, max, min);
          gltf.Accessors.Add(verticesAccessor);
          attributes.Add("POSITION", gltf.Accessors.Count - 1);
          #endregion

          // Normals - Optional
          if (helper.NormalBuffer != null)
          {
            byteOffset = helper.NormalBuffer.Count;
            helper.NormalBuffer.AddRange(primitiveTemp.GetNormalsAsBytes(out count));

            // The first Accessor argument counts up in the order AddBufferViews adds views: 0 for
            // positions, then normals, texcoords and indices.
            Accessor normalAccessor = new Accessor(++stride, byteOffset, ComponentType.FLOAT, count, AccessorType.VEC3);
            gltf.Accessors.Add(normalAccessor);
            attributes.Add("NORMAL", gltf.Accessors.Count - 1);
          }

          // Material
          int? materialIndex = default(int?);
          #region Uvs Accessor
          // Uvs - Optional
          if (gltf.Materials.Any())
          {
            // Materials are matched by name to the primitive's material key; a key with no
            // material leaves the primitive without one.
            materialIndex = gltf.Materials.FindIndex(mat => mat.name == primitive.Key);
            if (materialIndex == -1)
              materialIndex = null;
            if (materialIndex != null && gltf.Materials[materialIndex.Value].HasAnyTexture)
            {
              // Texture coordinates are written only when the primitive's material has a texture.
              byteOffset = helper.TexcoordBuffer.Count;
              helper.TexcoordBuffer.AddRange(primitiveTemp.GetUvsAsBytes(out count));

              Accessor texcoordAccessor = new Accessor(++stride, byteOffset, ComponentType.FLOAT, count, AccessorType.VEC2);
              gltf.Accessors.Add(texcoordAccessor);
              attributes.Add("TEXCOORD_0", gltf.Accessors.Count - 1);
            }
            else if (helper.TexcoordBuffer != null)
            {
              // The count still advances when a texcoord buffer exists but this primitive has no
              // texture. This keeps the index accessor's argument in line with the view order.
              stride++;
            }
          }
          #endregion

          #region Indeces Accessor
          // Indeces
          byteOffset = helper.IndecesBuffer.Count;
          helper.IndecesBuffer.AddRange(primitiveTemp.GetIndicesAsBytes(out count));

          // UNSIGNED_SHORT matches the 2-byte ushort values that GetIndicesAsBytes produces; count
          // is the number of indices, not the number of bytes.
          Accessor indicesAccessor = new Accessor(++stride, byteOffset, ComponentType.UNSIGNED_SHORT, count, AccessorType.SCALAR);
          gltf.Accessors.Add(indicesAccessor);
          int indicesAccessorIndex = gltf.Accessors.Count - 1;
          #endregion

          Primitive p = new Primitive(attributes, indicesAccessorIndex, materialIndex);
          primitives.Add(p);
        }
        // The group suffix from the settings is stripped from the mesh name.
        Mesh mesh = new Mesh(meshTemp.Name.Replace(settings.MeshGroupSuffix, ""), primitives);
        gltf.Meshes.Add(mesh);
      }
      // Buffer views are built once, after all meshes, so each view covers every primitive's data
      // of its kind.
      AddBufferViews(gltf, helper);
    }

    /// <summary>
    /// Plain colour material with no textures; rgba needs at least four entries, because the alpha
    /// at index 3 is read.
    /// </summary>
    public static int AddMaterial(this Gltf gltf, string materialName, float[] rgba, bool doubleSided)
    {
      PbrMetallicRoughness pbr = new PbrMetallicRoughness(rgba, default(MatTexture), default(float?), default(float?), default(MatTexture));
      Material material = new Material(materialName, pbr, doubleSided, default(MatTexture), null, default(MatTexture));
      
      // Transparency
      if (rgba[3] < 1)
      {
        // Any alpha below 1, such as 0.5, switches the material to blended transparency; alpha 1
        // keeps the default mode.
        material.alphaMode = AlphaMode.BLEND.ToString();
      }
      gltf.Materials.Add(material);
      return gltf.Materials.Count - 1;
    }
    
    /// <summary>
    /// Each texture index that is null leaves its slot without a texture. A null rgba skips the
    /// transparency check.
    /// </summary>
    public static int AddMaterial(this Gltf gltf, string materialName, float[] rgba, bool doubleSided, int? baseTextureIndex, float? met, float? rough, int? metRoughTextureIndex, int? normalTextureIndex, float[] emissive, int? emissiveTextureIndex)
    {
      // Pbr
      MatTexture baseTexture = null;
      if (baseTextureIndex != null)
      {
        baseTexture = new MatTexture(baseTextureIndex.Value);
      }
      MatTexture metRoughTexture = null;
      if (metRoughTextureIndex != null)
      {
        metRoughTexture = new MatTexture(metRoughTextureIndex.Value);
      }
      PbrMetallicRoughness pbr = new PbrMetallicRoughness(rgba, baseTexture, met, rough, metRoughTexture);
      // Normal
      MatTexture normalTexture = null;
      if (normalTextureIndex != null)
      {
        normalTexture = new MatTexture(normalTextureIndex.Value);
      }
      // Emissive
      MatTexture emissiveTexture = null;
      if (emissiveTextureIndex != null)
      {
        emissiveTexture = new MatTexture(emissiveTextureIndex.Value);
      }
      Material material = new Material(materialName, pbr, doubleSided, normalTexture, emissive, emissiveTexture);
      if (rgba != null && rgba[3] < 1)
      {
        material.alphaMode = AlphaMode.BLEND.ToString();
      }

      gltf.Materials.Add(material);
      return gltf.Materials.Count - 1;
    }

    /// <summary>
    /// Whether an image or texture is reused depends on how Image and Texture define equality;
    /// under reference equality, each call appends new entries.
    /// </summary>
    public static int AddTexture(this Gltf gltf, string fileName)
    {
      Image image = new Image("Textures/" + fileName);
      if (!gltf.Images.Contains(image))
      {
        gltf.Images.Add(image);
      }
      // IndexOf returns the existing or newly added image's position, which the texture refers to.
      Texture tex = new Texture(gltf.Images.IndexOf(image));
      if (!gltf.Textures.Contains(tex))
      {
        gltf.Textures.Add(tex);
      }

      return gltf.Textures.IndexOf(tex);
    }
  }
}
