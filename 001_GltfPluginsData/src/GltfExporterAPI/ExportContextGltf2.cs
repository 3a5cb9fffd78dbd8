/*
 * Builds a glTF model from Revit's custom export traversal. Revit calls the IExportContext methods
 * in tree order, and they fill one Gltf object with a scene, nodes, materials, meshes, accessors
 * and binary buffer views. OnMaterial, OnPolymesh and OnRPC gather geometry into a MeshTemp
 * grouped by material index. ResetMesh, run at element end and at instance begin and end, turns
 * that geometry into accessors and a glTF mesh and attaches it to the current node with a
 * transform taken from the stack. Start must run first to create the buffer; Finish then orders
 * the buffer views, rebinds accessors, writes the .bin files and serializes the JSON.
 */
#region Namespaces
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using GltfPluginsData.GltfExporterAPI.Schema;
using Formatting = Newtonsoft.Json.Formatting;
using Material = GltfPluginsData.GltfExporterAPI.Schema.Material;
using Mesh = GltfPluginsData.GltfExporterAPI.Schema.Mesh;
using Newtonsoft.Json;
using System.Collections;
#endregion

namespace GltfPluginsData.GltfExporterAPI
{
  /// <summary>
  /// Revit drives this context through one export; Start runs before the view callbacks and Finish
  /// after them, so the fields below carry state from one callback to the next.
  /// </summary>
  class ExportContextGltf2 : IPhotoRenderContext, IExportContext
  {
    #region Attributes

    /// <summary>
    /// Root object that every callback adds to and that Finish serializes.
    /// </summary>
    private Gltf _gltf;
    /// <summary>
    /// Document used for element lookups; OnLinkBegin swaps in the linked document and OnLinkEnd
    /// restores _docOriginal.
    /// </summary>
    private Document _doc;
    private Document _docOriginal;

    /// <summary>
    /// Index of the root node that OnViewEnd hangs all collected nodes under.
    /// </summary>
    private int _rootNodeIndex;
    private Nodes _nodes;

    public GltfExportSettings Settings { get; private set; }

    /// <summary>
    /// Container for Transforms as we go down the Node Tree
    /// </summary>
    private Stack<Transform> _transformations;

    /// <summary>
    /// One binary buffer created in Start; its four views hold positions, normals, texcoords and
    /// indices for every primitive.
    /// </summary>
    private Schema.Buffer _currentBuffer;
    /// <summary>
    /// Stays 0 after Start, so ResetMesh computes view slots 0 to 3 and Finish maps them onto the
    /// real views.
    /// </summary>
    private int _currentBufferIndex;
    /// <summary>
    /// -1 means "no material"; ResetMesh turns it into a null material on the primitive.
    /// </summary>
    private int _currentMaterialIndex;
    /// <summary>
    /// Geometry gathered since the last ResetMesh; null when nothing is pending.
    /// </summary>
    private MeshTemp _currentMesh;

    /// <summary>
    /// Mapping mesh to its index 
    /// </summary>
    private Dictionary<MeshTemp, int> _meshesIndecesMap;

    /// <summary>
    /// Node name strings, compared with NodeName.ToString(), that CheckAndFillChildren accepts as
    /// group or truss members.
    /// </summary>
    private ICollection<string> _legalElements;

    /// <summary>
    /// Set in OnElementBegin so OnRPC can look up the element that owns the render content.
    /// </summary>
    private ElementId _currentElementId;
    private bool _inLink;

    /// <summary>
    /// Holds "OnInstanceBegin" or "OnPolymesh"; OnInstanceEnd reads it to tell whether any polymesh
    /// arrived inside the instance.
    /// </summary>
    private string _previousMethodCalled;

    /// <summary>
    /// Cumulative transform of the most recently begun instance, used instead of the stack top when
    /// _applyHiddenTransform is set.
    /// </summary>
    private Transform _hiddenInstanceTransform;
    private bool _applyHiddenTransform;
    #endregion

    #region Constructor

    /// <summary>
    /// The same document is kept twice so the host can be restored after a link changes _doc.
    /// </summary>
    public ExportContextGltf2(Document doc, List<string> legalElements, GltfExportSettings settings)
    {
      _gltf = new Gltf();
      _docOriginal = doc;
      _doc = doc;
      _meshesIndecesMap = new Dictionary<MeshTemp, int>();
      _legalElements = legalElements;
      _transformations = new Stack<Transform>();
      Settings = settings;
    }

    #endregion

    #region Interface Implementation

    /// <summary>
    /// Always false, so this context never asks Revit to stop the export.
    /// </summary>
    public bool IsCanceled()
    {
      return false;
    }

    public bool Start()
    {
      // The buffer is named after the output file, and Finish writes it under
      // Settings.TemporaryFolder using its uri.
      _currentBuffer = new Schema.Buffer(Path.GetFileNameWithoutExtension(Settings.OutputFilePath));
      _gltf.Buffers.Add(_currentBuffer);
      _currentBufferIndex = 0;

      return true;
    }

    /// <summary>
    /// Buffer views are added in the order positions, normals, texcoords, indices, with empty
    /// normal or texcoord views left out; ResetMesh places accessors among the views the settings
    /// export, so each is then moved to its view's place in this list.
    /// </summary>
    public void Finish()
    {
      // Empties the transform stack, which still holds the identity pushed in OnViewBegin.
      _transformations.Clear();

      foreach (Schema.Buffer buffer in _gltf.Buffers)
      {
        _gltf.BufferViews.Add(buffer.PositionsBuffer);
        if (buffer.NormalsBuffer.byteLength > 0)
        {
            _gltf.BufferViews.Add(buffer.NormalsBuffer);
        }
        if (buffer.TexcoordsBuffer.byteLength > 0)
        {
            _gltf.BufferViews.Add(buffer.TexcoordsBuffer);
        }
        _gltf.BufferViews.Add(buffer.IndecesBuffer);
      }

      // Slots ResetMesh computed, in the same order: positions, then normals and texcoords only if
      // the settings export them, then indices; e.g. both enabled but no UVs seen gives views
      // [positions, normals, indices], and an index accessor at slot 3 maps to view 2.
      var exportedViews = new List<BufferView> { _currentBuffer.PositionsBuffer };
      if (Settings.ExportNormals) { exportedViews.Add(_currentBuffer.NormalsBuffer); }
      if (Settings.ExportMaterials) { exportedViews.Add(_currentBuffer.TexcoordsBuffer); }
      exportedViews.Add(_currentBuffer.IndecesBuffer);
      _gltf.Accessors.ForEach(a => a.bufferView = _gltf.BufferViews.IndexOf(exportedViews[a.bufferView]));

      foreach (Schema.Buffer buffer in _gltf.Buffers)
      {
        string binFilePath = Path.Combine(Settings.TemporaryFolder, buffer.uri);
        // Any existing .bin at that path is removed before the new bytes are written.
        if (File.Exists(binFilePath))
        {
          File.Delete(binFilePath);
        }
        // The same two flags that shaped the view slots select which views GetBytes writes.
        File.WriteAllBytes(binFilePath, buffer.GetBytes(Settings.ExportNormals, Settings.ExportMaterials).ToArray());
      }

      using (StreamWriter file = File.CreateText(Settings.TemporaryGltfFilePath))
      {
        // NullValueHandling.Ignore leaves null members out of the JSON, such as a primitive's
        // material when ResetMesh set it to null.
        var jsonSerializer = new Newtonsoft.Json.JsonSerializer()
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Settings.JsonFormatting
        };

        jsonSerializer.Serialize(file, _gltf);
      }
    }

    public RenderNodeAction OnViewBegin(ViewNode node)
    {
      // Sets the tessellation level Revit uses for the geometry it sends afterwards.
      node.LevelOfDetail = Settings.LevelOfDetail;

      _gltf.AddScene(_doc.GetElement(node.ViewId).Name);

      _rootNodeIndex = _gltf.AddRootNode(_doc.Title);
      _nodes = new Nodes();
      // Base of the transform stack; instances multiply onto the top entry and links push a fresh
      // identity.
      _transformations.Push(Transform.Identity);

      return RenderNodeAction.Proceed;
    }

    public void OnViewEnd(ElementId elementId)
    {
      // All nodes collected during the view are attached under the root node created in
      // OnViewBegin.
      _gltf.AddNodes(_nodes, _rootNodeIndex);
    }

    public RenderNodeAction OnElementBegin(ElementId elementId)
    {
      _currentElementId = elementId;
      // The node is added before the category check, so elements in ignored categories still get a
      // node.
      _nodes.Add(GetNodeName(elementId));
      var element = _doc.GetElement(elementId);

      // A missing category becomes -1, which passes the ignore check unless the settings list -1.
      int category = element.Category?.Id.IntegerValue ?? -1;
      if (Settings.IgnoredCategories.Contains(category))
      {
        // Skip tells Revit not to send this element's geometry, so no mesh is built for it.
        return RenderNodeAction.Skip;
      }

      switch (category)
      {
        case (int)BuiltInCategory.OST_Truss:
          Autodesk.Revit.DB.Structure.Truss truss = element as Autodesk.Revit.DB.Structure.Truss;
          // Truss and model group members are added as children only when their node name is in
          // _legalElements.
          CheckAndFillChildren(truss.Members);
          break;
        case (int)BuiltInCategory.OST_IOSModelGroups:
          Group group = element as Group;
          CheckAndFillChildren(group.GetMemberIds());
          break;
      }
      return RenderNodeAction.Proceed;
    }

    public void OnElementEnd(ElementId elementId)
    {
      // Flushes geometry sent directly under the element before the node is closed with Cash.
      ResetMesh();
      _nodes.Cash();
    }

    public RenderNodeAction OnLinkBegin(LinkNode node)
    {
      // Lookups, node names and material names inside the link resolve against the linked document
      // until OnLinkEnd.
      _doc = node.GetDocument();

      // The link node records the link's own transform, which the identity pushed below leaves out
      // of the children.
      _nodes.UpdateLinkNode(_doc.Title, node.GetTransform());

      _inLink = true;
      _transformations.Push(Transform.Identity);  // child nodes of Link are in their own local coordinate system

      return RenderNodeAction.Proceed;
    }

    public void OnLinkEnd(LinkNode node)
    {
      // Restores host lookups and pops the identity pushed in OnLinkBegin; links are not nested
      // here.
      _doc = _docOriginal;
      _inLink = false;
      _transformations.Pop();
    }

    public RenderNodeAction OnInstanceBegin(InstanceNode node)
    {
      // Flushes geometry gathered before the instance so it keeps the outer node and transform.
      ResetMesh();
      // Composes parent and instance transforms; e.g. a parent translation of (10,0,0) and an
      // instance translation of (0,5,0) give (10,5,0) on the new top.
      _transformations.Push(_transformations.Peek().Multiply(node.GetTransform()));
      _hiddenInstanceTransform = _transformations.Peek();

      // The true flag marks this node as an instance node; its name comes from the symbol, not the
      // instance.
      _nodes.Add(GetNodeName(node.GetSymbolId()), true);
      _previousMethodCalled = "OnInstanceBegin";

      _applyHiddenTransform = false;

      return RenderNodeAction.Proceed;
    }

    public void OnInstanceEnd(InstanceNode node)
    {
      // Still "OnInstanceBegin" means no polymesh arrived since this instance began.
      if (_previousMethodCalled == "OnInstanceBegin")
      {
        // While set, OnPolymesh and OnRPC apply the inverse of _hiddenInstanceTransform to their
        // points, and ResetMesh puts the mesh on a node with that transform, so the two cancel and
        // points stay where Revit gave them; if no mesh is pending here, the flag stays set for
        // the next one.
        _applyHiddenTransform = true;
      }
      ResetMesh();
      // Pops after the flush so ResetMesh used this instance's transform, not its parent's.
      _transformations.Pop();

      _nodes.Cash();
    }

    /// <summary>
    /// The mesh is created lazily at the first material, or at a polymesh that comes after a reset
    /// with no new material callback.
    /// </summary>
    public void OnMaterial(MaterialNode node)
    {
      // Creates the mesh on a material callback, before any polymesh.
      if (_currentMesh == null)
      {
        _currentMesh = new MeshTemp(Settings);
      }

      if (Settings.ExportMaterials)
      {
        string materialName = (_doc.GetElement(node.MaterialId) as Autodesk.Revit.DB.Material)?.Name ?? "DEFAULT";
        if (_inLink)
        {
            // The suffix keeps same-named materials from different documents apart, since
            // materials are matched by name.
            materialName += " from " + _doc.Title;
        }
        // Materials are reused by name, so each name is added to _gltf.Materials at most once.
        _currentMaterialIndex = _gltf.Materials.FindIndex(m => m.name == materialName);

        if (_currentMaterialIndex == -1) // not already added to _gltf.Materials
        {
          var materialsFactory = new MaterialsFactory(Settings);
          _currentMaterialIndex = materialsFactory.AddMaterialToGltf(_doc, _gltf, node, materialName);
        }
      }
      else
      {
        // With materials off, later geometry goes into the -1 group and its primitive gets no
        // material.
        _currentMaterialIndex = -1;
      }
    }

    public void OnPolymesh(PolymeshTopology node)
    {
        // Lets OnInstanceEnd see that the current instance produced geometry.
        _previousMethodCalled = "OnPolymesh";
        if (_currentMesh == null)
        {
            _currentMesh = new MeshTemp(Settings);
        }

        // Every Add call below is keyed by the current material index, so geometry with the same
        // material collects in one group of the mesh.
        _currentMesh.PreparePrimitive(_currentMaterialIndex, node.NumberOfPoints);

        // Each facet contributes three point indices into this polymesh's point list, so n facets
        // give 3n entries.
        var indeces = new List<int>(node.NumberOfFacets * 3);
        foreach (PolymeshFacet facet in node.GetFacets())
        {
            indeces.Add(facet.V1);
            indeces.Add(facet.V2);
            indeces.Add(facet.V3);
        }
        _currentMesh.AddIndeces(_currentMaterialIndex, indeces);

        var verteces = new List<float>(node.NumberOfPoints * 3);
        foreach (XYZ point in node.GetPoints())
        {
            XYZ v;
            if (_applyHiddenTransform)
            {
                v = _hiddenInstanceTransform.Inverse.OfPoint(point);
            }
            else
            {
                v = point;
            }
            verteces.Add(v.X.ToFloat());
            verteces.Add(v.Y.ToFloat());
            verteces.Add(v.Z.ToFloat());
        }
        _currentMesh.AddVerteces(_currentMaterialIndex, verteces);

        if (Settings.ExportNormals && node.NumberOfNormals > 0)
        {
            IList<XYZ> normals = new List<XYZ>();

            switch (node.DistributionOfNormals)
            {

                case DistributionOfNormals.AtEachPoint:
                    normals = node.GetNormals();
                    break;
                case DistributionOfNormals.OnePerFace:
                    // Integer division; e.g. 12 points and 1 normal give 12 points per normal, so
                    // i/12 is 0 and every point gets normal 0.
                    var numberOfPointsPerNormal = node.NumberOfPoints / node.NumberOfNormals;
                    for (var i = 0; i < node.NumberOfPoints; i++)
                    {
                        normals.Add(node.GetNormal(i / numberOfPointsPerNormal));
                    }
                    break;
                case DistributionOfNormals.OnEachFacet:
                    // Per-facet normals are turned into vertex normals. Index values are narrowed
                    // to ushort here. If the calculation throws, the normals list stays empty and
                    // no NORMAL set is stored.
                    try
                    {
                        normals = new NormalsCalculator(node.NumberOfPoints).CalculateVertexNormals(
                            indeces.Select((int i) => (ushort)i).ToArray(),
                            node.GetPoints().ToArray(),
                            node.GetNormals().ToArray()
                        );
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch
                    {
                    }
                    break;
                // Other distributions leave the list empty, so no NORMAL set is stored.
                default:
                    break;

            }

            var normalsArrayList = new List<float>(normals.Count * 3);
            foreach (XYZ normal in normals)
            {
                normalsArrayList.Add(normal.X.ToFloat());
                normalsArrayList.Add(normal.Y.ToFloat());
                normalsArrayList.Add(normal.Z.ToFloat());
            }

            if (normalsArrayList.Count > 0)
            {
                _currentMesh.AddNormals(_currentMaterialIndex, normalsArrayList);
            }
        }

        if (Settings.ExportMaterials && node.NumberOfUVs > 0)
        {
            var texcoords = new List<float>(node.NumberOfUVs * 2);
            // UvMatrix of the current material; when null the UVs are only scaled.
            float[] uvOffsets = _gltf.Materials[_currentMaterialIndex].UvMatrix;
            foreach (var item in node.GetUVs())
            {
                // Worked case: U=1, V=1 with UvMatrix [0.3048, 0.3048, 0] gives u=1 and v=-1 after
                // the division below, since V is divided by the negated second value; the angle 0
                // leaves both unchanged.
                double u = item.U * 0.3048;
                double v = item.V * 0.3048;
                if (uvOffsets != null)
                {
                    u /= uvOffsets[0];
                    v /= -uvOffsets[1];
                    // Rotates (u, v) by the negated third value, taken as radians by Math.Cos and
                    // Math.Sin.
                    float rad = -uvOffsets[2];
                    double rotatedU = (Math.Cos(rad) * u) - (Math.Sin(rad) * v);
                    v = (Math.Sin(rad) * u) + (Math.Cos(rad) * v);
                    u = rotatedU;
                }
                texcoords.Add(u.ToFloat());
                texcoords.Add(v.ToFloat());
            }
            // Two floats per UV, so 2 × NumberOfUVs values go to the mesh.
            _currentMesh.AddUvs(_currentMaterialIndex, texcoords);
        }
    }

    public RenderNodeAction OnFaceBegin(FaceNode node)
    {
      return RenderNodeAction.Proceed;
    }

    public void OnFaceEnd(FaceNode node) { }

    public void OnLight(LightNode node) { }

    public void OnRPC(RPCNode node)
    {
      // The first geometry object of the element, seen in the active view, is used only when it is
      // a GeometryInstance; anything else gives no meshes.
      var elementSymbol = _doc.GetElement(_currentElementId).get_Geometry(new Options { View = _doc.ActiveView })?.FirstOrDefault() as GeometryInstance;
      var instanceGeometry = elementSymbol?.GetInstanceGeometry();

      var asset = node.GetAsset();

      // Revit sends render content here instead of polymeshes, so the instance's meshes go into
      // the current mesh with no material, their points mapped as in OnPolymesh.
      foreach (var rpcMesh in instanceGeometry?.OfType<Autodesk.Revit.DB.Mesh>() ?? Enumerable.Empty<Autodesk.Revit.DB.Mesh>())
      {
        if (_currentMesh == null)
        {
          _currentMesh = new MeshTemp(Settings);
        }
        // Material index -1 puts these triangles in the no-material group.
        _currentMesh.PreparePrimitive(-1, rpcMesh.Vertices.Count);
        // Flattens triangles into corner indices; e.g. 2 triangles give i = 0 to 5, reading
        // triangle i/3 at corner i%3: (0,0),(0,1),(0,2),(1,0),(1,1),(1,2).
        _currentMesh.AddIndeces(-1, Enumerable.Range(0, rpcMesh.NumTriangles * 3).Select(i => (int)rpcMesh.get_Triangle(i / 3).get_Index(i % 3)).ToList());
        _currentMesh.AddVerteces(-1, rpcMesh.Vertices.Select(p => _applyHiddenTransform ? _hiddenInstanceTransform.Inverse.OfPoint(p) : p).SelectMany(p => new[] { p.X.ToFloat(), p.Y.ToFloat(), p.Z.ToFloat() }).ToList());
      }
    }

    #endregion

    #region Private Helpers

    private NodeName GetNodeName(ElementId elementId)
    {
      var element = _doc.GetElement(elementId);
      // Elements with no category are named under "Other".
      var category = element.Category?.Name ?? "Other";
      string name = elementId.IntegerValue.ToString();
      if (_inLink)
      {
        // Inside a link the UniqueId is used, because integer ElementId values are only unique
        // within one document.
        name = element.UniqueId;
      }

      return new NodeName(category, name);
    }

    private void ResetMesh()
    {
      // Nothing to flush when no geometry arrived since the last reset.
      if (_currentMesh != null)
      {
        // A MeshTemp already mapped to a glTF mesh reuses that mesh index instead of writing its
        // data again.
        if (!_meshesIndecesMap.ContainsKey(_currentMesh))
        {
          var gltfMesh = new Mesh();

          foreach (KeyValuePair<int, AccessorIndeces> keyValuePair in _currentMesh.IndecesByMaterial)
          {
            var bufferViewPosition = 0;

            // Views are placed as the settings export them (positions, normals, texcoords,
            // indices), whatever this primitive has; Finish moves them past any left-out view.
            var numberOfBuffers = 2;    // 2 = position + indeces

            // e.g. normals and materials both on gives 4 slots: 0 positions, 1 normals, 2
            // texcoords, 3 indices.
            if (Settings.ExportNormals) { numberOfBuffers++; }
            if (Settings.ExportMaterials) { numberOfBuffers++; }

            Dictionary<string, int> properties = new Dictionary<string, int>();
            var currentPrimitiveId = keyValuePair.Key;

            // position (POSITION)
            var verteces = _currentMesh.VertecesByMaterial[currentPrimitiveId];
            // Byte offset is the positions view length before this primitive's bytes are appended,
            // so primitives sit back to back; the count is float components / 3, and max and min
            // bound the coordinates.
            var acessorPosition = new Accessor(_currentBufferIndex * numberOfBuffers + bufferViewPosition, _currentBuffer.PositionsBuffer.byteLength, ComponentType.FLOAT, verteces.GetComponents().Count / 3, AccessorType.VEC3, verteces.GetComponents().MaxValueForVec3(), verteces.GetComponents().MinValueForVec3());
            var acessorPositionIndex = _gltf.AddAccessor(acessorPosition);
            _currentBuffer.PositionsBuffer.AddBytes(verteces);
            _currentBuffer.PositionsBuffer.buffer = _currentBufferIndex;

            properties.Add("POSITION", acessorPositionIndex);

            // normals (NORMAL)
            if (_currentMesh.NormalsByMaterial.TryGetValue(currentPrimitiveId, out AccessorFloat normals))
            {
              bufferViewPosition += 1;
              var accessorNormal = new Accessor(_currentBufferIndex * numberOfBuffers + bufferViewPosition, _currentBuffer.NormalsBuffer.byteLength, ComponentType.FLOAT, normals.GetComponents().Count / 3, AccessorType.VEC3);
              var accessorNormalIndex = _gltf.AddAccessor(accessorNormal);
              _currentBuffer.NormalsBuffer.AddBytes(normals);
              _currentBuffer.NormalsBuffer.buffer = _currentBufferIndex;

              properties.Add("NORMAL", accessorNormalIndex);
            }

            // UVs (TEXCOORD_0)
            if (_currentMesh.UvsByMaterial.TryGetValue(currentPrimitiveId, out AccessorFloat uvs))
            {
              var numberOfUvs = uvs.GetComponents().Count;
              if (numberOfUvs > 0)
              {
                // Taken from numberOfBuffers, not the running position, so texcoords land in slot
                // 2 of 4 whether or not this primitive had normals.
                bufferViewPosition = numberOfBuffers - 2;
                var accessorTexcoord = new Accessor(_currentBufferIndex * numberOfBuffers + bufferViewPosition, _currentBuffer.TexcoordsBuffer.byteLength, ComponentType.FLOAT, numberOfUvs / 2, AccessorType.VEC2);
                var accessorTexcoordIndex = _gltf.AddAccessor(accessorTexcoord);
                _currentBuffer.TexcoordsBuffer.AddBytes(uvs);
                _currentBuffer.TexcoordsBuffer.buffer = _currentBufferIndex;

                properties.Add("TEXCOORD_0", accessorTexcoordIndex);
              }
            }

            // Indeces
            AccessorIndeces indeces = keyValuePair.Value;
            // Indices always use the last slot and are stored as unsigned shorts, one element per
            // index.
            var accessorIndeces = new Accessor(_currentBufferIndex * numberOfBuffers + numberOfBuffers - 1, _currentBuffer.IndecesBuffer.byteLength, ComponentType.UNSIGNED_SHORT, indeces.GetComponents().Count, AccessorType.SCALAR);
            var accessorIndecesIndex = _gltf.AddAccessor(accessorIndeces);
            _currentBuffer.IndecesBuffer.AddBytes(indeces);
            _currentBuffer.IndecesBuffer.buffer = _currentBufferIndex;

            int? materialIndex = _currentMesh.GetMaterialIndex(currentPrimitiveId);
            // -1 becomes null so the primitive is written without a material.
            if (materialIndex == -1)
            {
              materialIndex = null;
            }

            // primitive
            var primitive = new Primitive(properties, accessorIndecesIndex, materialIndex);
            gltfMesh.primitives.Add(primitive);
          }
          _meshesIndecesMap.Add(_currentMesh, _gltf.AddMesh(gltfMesh));
        }

        if (_applyHiddenTransform)
        {
          // The flag is cleared once used, so later meshes take the stack top again.
          _nodes.Fill(_meshesIndecesMap[_currentMesh], _hiddenInstanceTransform);
          _applyHiddenTransform = false;
        }
        else
        {
          _nodes.Fill(_meshesIndecesMap[_currentMesh], _transformations.Peek());
        }
        // The next geometry starts a new MeshTemp.
        _currentMesh = null;
      }
    }

    private void CheckAndFillChildren(ICollection<ElementId> prospectiveChildren)
    {
      foreach (var childId in prospectiveChildren)
      {
        var childName = GetNodeName(childId);
        // Children are matched by their NodeName string, so the format of NodeName.ToString() must
        // match the entries in _legalElements.
        if (_legalElements.Contains(childName.ToString()))
        {
          _nodes.Fill(childName);
        }
      }
    }

    #endregion
  }
}
