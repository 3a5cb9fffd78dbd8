/*
 * Builds an in-memory glTF model from Revit's export callbacks and writes it to disk when the
 * export ends. Revit calls Start, then nested view, element, link, instance, material and polymesh
 * callbacks. Geometry for the current element or instance collects in a MeshTemp, grouped by
 * material index. ResetMesh turns that geometry into accessors, buffer bytes and a glTF mesh, then
 * attaches it to the node tree using the transform on top of a shared stack. Link callbacks swap
 * the document used for lookups. Finish lays out buffer views, writes the binary files and
 * serializes the JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using GltfPluginsData.GltfExporterAPI;
using GltfPluginsData.GltfExporterAPI.Schema;
using Schema = GltfPluginsData.GltfExporterAPI.Schema;
using Newtonsoft.Json;

namespace TELSALIA.Revit.GltfExporterAPI
{
    internal class ExportContextGltf2 : IPhotoRenderContext
    {
        /// <summary>
        /// Supplies the output and temporary paths, the level of detail, the ignored categories and
        /// the normals and materials switches read throughout the export.
        /// </summary>
        public GltfExportSettings Settings { get; private set; }

        private readonly Gltf _gltf;
        /// <summary>
        /// The document used for every element and material lookup. It points at the linked
        /// document between OnLinkBegin and OnLinkEnd, and is then restored from _docOriginal.
        /// </summary>
        private Document _doc;
        private readonly Document _docOriginal;
        /// <summary>
        /// Index of the root node created in OnViewBegin. OnViewEnd attaches all collected nodes
        /// under it.
        /// </summary>
        private int _rootNodeIndex;
        private Nodes _nodes;
        /// <summary>
        /// Holds world transforms. Identity is pushed at view and link begin, and each instance
        /// pushes its parent's transform times its own. ResetMesh places meshes with the top entry.
        /// </summary>
        private readonly Stack<Transform> _transformations;
        /// <summary>
        /// The only buffer the export uses. It is created in Start and has index 0, and every
        /// accessor's data is appended to its views.
        /// </summary>
        private Schema.Buffer _currentBuffer;
        private int _currentBufferIndex;
        /// <summary>
        /// Index into _gltf.Materials chosen by OnMaterial, or -1 when materials are off.
        /// OnPolymesh uses it as the key that groups geometry into primitives.
        /// </summary>
        private int _currentMaterialIndex;
        /// <summary>
        /// Geometry gathered since the last ResetMesh. Null means nothing is pending.
        /// </summary>
        private MeshTemp _currentMesh;
        /// <summary>
        /// Maps each flushed MeshTemp to its glTF mesh index, so ResetMesh adds a mesh only once
        /// for the same key.
        /// </summary>
        private Dictionary<MeshTemp, int> _meshesIndecesMap;
        /// <summary>
        /// Node-name strings that CheckAndFillChildren accepts as truss or group members.
        /// </summary>
        private readonly ICollection<string> _legalElements;
        private ElementId _currentElementId;

        private bool _inLink;

        /// <summary>
        /// Together with the next two fields, this handles an instance that ends with no OnPolymesh
        /// call since its begin. In that case the following flush uses the instance's full
        /// transform for the node, and points are mapped through its inverse until a flush consumes
        /// the flag.
        /// </summary>
        private string _previousMethodCalled;
        private Transform _hiddenInstanceTransform;
        private bool _applyHiddenTransform;
        /// <summary>
        /// When non-null, only elements whose integer id appears here are exported. Null exports
        /// everything.
        /// </summary>
        public List<ElementId> SelectedIdsToExport;

        public ExportContextGltf2(Document doc, List<string> legalElements, GltfExportSettings settings)
        {
            _gltf = new Gltf();
            // Kept apart from _doc so OnLinkEnd can switch lookups back to the host document.
            _docOriginal =  doc;
            _doc = doc;
            _meshesIndecesMap = new Dictionary<MeshTemp, int>();
            _legalElements = legalElements;
            _transformations = new Stack<Transform>();
            Settings = settings;
        }

        /// <summary>
        /// Always returning false means Revit runs the traversal to the end.
        /// </summary>
        public bool IsCanceled()
        {
            return false;
        }

        
        public bool Start()
        {
            // The buffer is named after the output file without its extension, and that name
            // becomes the .bin file's uri. Returning true lets the export proceed.
            _currentBuffer = new Schema.Buffer(Path.GetFileNameWithoutExtension(Settings.OutputFilePath));
            _gltf.Buffers.Add(_currentBuffer);
            _currentBufferIndex = 0;
            return true;
        }

        public void Finish()
        {
            // The stack is cleared because nothing after this point reads it.
            _transformations.Clear();

            // Buffer views are added only now, in a fixed order: positions, then normals and
            // texcoords if non-empty, then indices. Accessors built in ResetMesh refer to views by
            // their place in this order with all four present; a view left out closes the gap.
            foreach (Schema.Buffer b in _gltf.Buffers)
            {
                _gltf.BufferViews.Add(b.PositionsBuffer);
                if (b.NormalsBuffer.byteLength > 0)
                    _gltf.BufferViews.Add(b.NormalsBuffer);
                if (b.TexcoordsBuffer.byteLength > 0)
                    _gltf.BufferViews.Add(b.TexcoordsBuffer);
                _gltf.BufferViews.Add(b.IndecesBuffer);
            }
            // Example: with neither normals nor texcoords, an indices accessor written with view 3
            // drops to 2 at the first check and to 1 at the second. That matches the views being
            // positions 0 and indices 1.
            foreach (Accessor a in _gltf.Accessors)
            {
                if (a.bufferView > 2 && _currentBuffer.TexcoordsBuffer.byteLength == 0)
                    a.bufferView--;
                if (a.bufferView > 1 && _currentBuffer.NormalsBuffer.byteLength == 0)
                    a.bufferView--;
            }

            // Each buffer is written into the temporary folder under its uri, replacing any file
            // of that name. The settings flags are passed to GetBytes.
            foreach (Schema.Buffer b in _gltf.Buffers)
            {
                string binFilePath = Path.Combine(Settings.TemporaryFolder, b.uri);
                if (File.Exists(binFilePath))
                    File.Delete(binFilePath);
                File.WriteAllBytes(binFilePath, b.GetBytes(Settings.ExportNormals, Settings.ExportMaterials).ToArray());
            }

            // Properties that are null, such as a primitive's missing material, are left out of
            // the JSON.
            using (StreamWriter gltfFile = File.CreateText(Settings.TemporaryGltfFilePath))
            {
                JsonSerializer serializer = new JsonSerializer
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Settings.JsonFormatting
                };
                serializer.Serialize(gltfFile, _gltf);
            }
        }

        
        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            // This is set before Revit tessellates anything, so it controls how finely the
            // geometry sent to OnPolymesh is divided.
            node.LevelOfDetail = Settings.LevelOfDetail;

            GltfExt.AddScene(_gltf, _doc.GetElement(node.ViewId).Name);
            _rootNodeIndex = GltfExt.AddRootNode(_gltf, _doc.Title);
            _nodes = new Nodes();

            // Identity at the bottom of the stack gives top-level elements a transform to Peek at.
            _transformations.Push(Transform.Identity);
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
            GltfExt.AddNodes(_gltf, _nodes, _rootNodeIndex);
        }

        
        /// <summary>
        /// The node is added before the category and selection checks, so a skipped element still
        /// has a node entry.
        /// </summary>
        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            _currentElementId = elementId;
            _nodes.Add(GetNodeName(elementId));

            Element element = _doc.GetElement(elementId);
            // Elements without a category get -1, which matches neither switch case.
            int categoryId = element.Category?.Id.IntegerValue ?? -1;

            if (Settings.IgnoredCategories.Contains(categoryId))
                return RenderNodeAction.Skip;

            // Ids are compared by integer value, not by ElementId reference.
            if (SelectedIdsToExport != null && !SelectedIdsToExport.Any(i => i.IntegerValue == elementId.IntegerValue))
                return RenderNodeAction.Skip;


            // For trusses and model groups, member ids become child nodes before the element's own
            // geometry arrives.
            switch (categoryId)
            {
                case (int) BuiltInCategory.OST_Truss:
                    var truss = element as Autodesk.Revit.DB.Structure.Truss;
                    CheckAndFillChildren(truss.Members);
                    break;
                case (int) BuiltInCategory.OST_IOSModelGroups:
                    Group group = element as Group;
                    CheckAndFillChildren(group.GetMemberIds());
                    break;
            }

            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd(ElementId elementId)
        {
            // The element's pending geometry becomes a mesh here, placed with the transform on top
            // of the stack, before Cash is called on the node tree.
            ResetMesh();
            _nodes.Cash();
        }

        
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // From here until OnLinkEnd, lookups go to the linked document. GetNodeName then uses
            // UniqueId, and material names gain a suffix.
            _doc = node.GetDocument();

            _nodes.UpdateLinkNode(_doc.Title, node.GetTransform());
            _inLink = true;

            // Identity is pushed so that transforms inside the link start fresh. The link's own
            // transform goes to the node tree instead.
            _transformations.Push(Transform.Identity);

            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            _doc = _docOriginal;
            _inLink = false;

            // This pops the Identity pushed in OnLinkBegin.
            _transformations.Pop();
        }

        
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Geometry gathered for the enclosing element is flushed first, so it is not merged
            // into the instance's mesh.
            ResetMesh();

            // Example: an instance moved 10 ft in X inside an element at Identity puts that
            // translation on top. A nested instance then multiplies its own transform onto it.
            _transformations.Push(_transformations.Peek().Multiply(node.GetTransform()));

            _hiddenInstanceTransform = _transformations.Peek();

            // The node is named after the instance's symbol, not the instance.
            _nodes.Add(GetNodeName(node.GetSymbolId()), true);

            _previousMethodCalled = nameof(OnInstanceBegin);
            _applyHiddenTransform = false;

            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            // Any OnPolymesh call since the begin changes _previousMethodCalled, so this holds
            // only when no polymesh arrived for the instance.
            if (_previousMethodCalled == nameof(OnInstanceBegin))
                _applyHiddenTransform = true;
            ResetMesh();

            // The pop comes after ResetMesh, so the instance's mesh is placed with the instance's
            // transform.
            _transformations.Pop();
            _nodes.Cash();
        }

        
        /// <summary>
        /// A mesh is started here if none is pending. Materials are reused by name, and a new one
        /// is created by MaterialsFactory only when no glTF material has that name.
        /// </summary>
        public void OnMaterial(MaterialNode node)
        {
            if (_currentMesh == null)
                _currentMesh = new MeshTemp(Settings);

            if (Settings.ExportMaterials)
            {
                string materialName = _doc.GetElement(node.MaterialId) is Autodesk.Revit.DB.Material material ? material.Name : null;
                // A material id that does not resolve to a Material falls back to "DEFAULT".
                materialName = materialName ?? "DEFAULT";
                // Example: "Concrete" inside a link titled "Site" becomes "Concrete from Site", so
                // host and link materials stay separate entries.
                if (_inLink)
                    materialName = materialName + " from " + _doc.Title;

                _currentMaterialIndex = _gltf.Materials.FindIndex(m => m.name == materialName);

                if (_currentMaterialIndex == -1)
                {
                    MaterialsFactory factory = new MaterialsFactory(Settings);
                    _currentMaterialIndex = factory.AddMaterialToGltf(_doc, _gltf, node, materialName);
                }
            }
            else
                _currentMaterialIndex = -1;
        }

        public void OnPolymesh(PolymeshTopology node)
        {
            _previousMethodCalled = nameof(OnPolymesh);

            // Revit sends no material callback while the material stays the same, so a polymesh
            // after ResetMesh, such as one after an instance, starts the new mesh itself.
            if (_currentMesh == null)
                _currentMesh = new MeshTemp(Settings);

            _currentMesh.PreparePrimitive(_currentMaterialIndex, node.NumberOfPoints);

            // Facet vertex numbers refer to this polymesh's own point list.
            List<int> indices = new List<int>(node.NumberOfFacets * 3);
            foreach (PolymeshFacet facet in node.GetFacets())
            {
                indices.Add(facet.V1);
                indices.Add(facet.V2);
                indices.Add(facet.V3);
            }

            _currentMesh.AddIndeces(_currentMaterialIndex, indices);

            // When the hidden-instance flag is set, points are mapped back through the inverse of
            // the instance transform, because ResetMesh gives the node that same transform.
            List<float> vertices = new List<float>(node.NumberOfPoints * 3);
            foreach (XYZ xyz in node.GetPoints())
            {
                XYZ pt;
                if (_applyHiddenTransform)
                    pt = _hiddenInstanceTransform.Inverse.OfPoint(xyz);
                else
                    pt = xyz;
                vertices.Add(pt.X.ToFloat());
                vertices.Add(pt.Y.ToFloat());
                vertices.Add(pt.Z.ToFloat());
            }

            _currentMesh.AddVerteces(_currentMaterialIndex, vertices);


            // Normals are gathered only when enabled and when Revit supplies some.
            if (Settings.ExportNormals && node.NumberOfNormals > 0)
            {
                IList<XYZ> normals = new List<XYZ>();
                switch (node.DistributionOfNormals)
                {
                    // With one normal per point, the list is used as is.
                    case DistributionOfNormals.AtEachPoint:

                        normals = node.GetNormals();
                        break;
                    // Facet normals are turned into per-vertex normals. If the calculation throws,
                    // normals stays empty and nothing is added.
                    case DistributionOfNormals.OnEachFacet:
                        try
                        {
                            normals = new NormalsCalculator(node.NumberOfPoints).CalculateVertexNormals(
                                indices.Select(i => (ushort) i).ToArray(),
                                node.GetPoints().ToArray(),
                                node.GetNormals().ToArray());
                        }
                        catch (InvalidOperationException)
                        {
                        }
                        catch
                        {
                        }


                        break;
                    // Example: with 12 points and 3 normals, each normal covers 4 points, so point
                    // 5 gets normal 5 / 4 = 1.
                    case DistributionOfNormals.OnePerFace:

                        int numberOfVerticesPerNormal = node.NumberOfPoints / node.NumberOfNormals;
                        for (int i = 0; i < node.NumberOfPoints; i++)
                        {
                            normals.Add(node.GetNormal(i / numberOfVerticesPerNormal));
                        }
                        break;
                }

                List<float> normalsComponents = new List<float>(normals.Count * 3);
                foreach (XYZ xyz in normals)
                {
                    normalsComponents.Add(xyz.X.ToFloat());
                    normalsComponents.Add(xyz.Y.ToFloat());
                    normalsComponents.Add(xyz.Z.ToFloat());
                }

                // An empty list, such as after a failed calculation, adds no NORMAL data.
                if (normalsComponents.Count > 0)
                    _currentMesh.AddNormals(_currentMaterialIndex, normalsComponents);
            }

            // UVs are written only when materials are exported, since _currentMaterialIndex must
            // point at a real material to read its UvMatrix.
            if (Settings.ExportMaterials && node.NumberOfUVs > 0)
            {
                List<float> uvComponents = new List<float>(node.NumberOfUVs * 2);
                float[] uvMatrix = _gltf.Materials[_currentMaterialIndex].UvMatrix;
                foreach (UV uv in node.GetUVs())
                {
                    // Revit's UVs are in feet, and 0.3048 converts them to metres. With a
                    // UvMatrix, u is divided by entry 0, v by the negated entry 1, and both are
                    // rotated by the negated entry 2 in radians. Example: u = 1 ft gives 0.3048,
                    // and with entry 0 = 0.6096 that becomes 0.5.
                    double u = uv.U * 0.3048;
                    double v = uv.V * 0.3048;
                    if (uvMatrix != null)
                    {
                        u = u / uvMatrix[0];
                        v = v / -uvMatrix[1];
                        float rotation = -uvMatrix[2];
                        double rotatedU = u * Math.Cos(rotation) - v * Math.Sin(rotation);
                        v = u * Math.Sin(rotation) + v * Math.Cos(rotation);
                        u = rotatedU;
                    }

                    uvComponents.Add(u.ToFloat());
                    uvComponents.Add(v.ToFloat());
                }

                _currentMesh.AddUvs(_currentMaterialIndex, uvComponents);
            }
        }

        
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            // Faces need no handling, because their geometry arrives through OnPolymesh.
            return RenderNodeAction.Proceed;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        public void OnLight(LightNode node)
        {
        }

        //https://forums.autodesk.com/t5/revit-api-forum/how-to-export-rpcs-render-3d-as-linked-revit-families/m-p/8713550/highlight/true
        public void OnRPC(RPCNode node)
        {
            // The current element's geometry is read in the active view, taking its first item as
            // a GeometryInstance. If that item is not an instance, the loop below runs over
            // nothing.
            GeometryElement geometry = (_doc.GetElement(_currentElementId).get_Geometry(new Options { View = _doc.ActiveView }).FirstOrDefault() as GeometryInstance)?.GetInstanceGeometry();
            node.GetAsset();

            // Revit sends render content here instead of polymeshes, so the instance's meshes go
            // into the current mesh with no material, their points mapped as in OnPolymesh.
            foreach (Autodesk.Revit.DB.Mesh rpcMesh in geometry?.OfType<Autodesk.Revit.DB.Mesh>() ?? Enumerable.Empty<Autodesk.Revit.DB.Mesh>())
            {
                if (_currentMesh == null)
                    _currentMesh = new MeshTemp(Settings);
                // Material key -1 leaves these primitives with no material.
                _currentMesh.PreparePrimitive(-1, rpcMesh.Vertices.Count);
                // Triangles are flattened corner by corner. Example: i = 7 reads triangle 2,
                // corner 1.
                _currentMesh.AddIndeces(-1, Enumerable.Range(0, rpcMesh.NumTriangles * 3).Select(i => (int) rpcMesh.get_Triangle(i / 3).get_Index(i % 3)).ToList());
                _currentMesh.AddVerteces(-1, rpcMesh.Vertices.Select(p => _applyHiddenTransform ? _hiddenInstanceTransform.Inverse.OfPoint(p) : p).SelectMany(p => new[] { p.X.ToFloat(), p.Y.ToFloat(), p.Z.ToFloat() }).ToList());
            }
        }

        #region =Other Methods=

        /// <summary>
        /// The category name, or "Other" when there is none, is paired with the integer id. Inside
        /// a link the element's UniqueId is used instead of the id.
        /// </summary>
        private NodeName GetNodeName(ElementId elementId)
        {
            Element element = _doc.GetElement(elementId);
            string typeName = element.Category?.Name ?? "Other";
            string instanceName = elementId.IntegerValue.ToString();
            if (_inLink)
            {
                instanceName = element.UniqueId;
            }
            return new NodeName(typeName, instanceName);
        }

        /// <summary>
        /// Builds a glTF mesh for the pending MeshTemp only once, with one primitive per material
        /// key. It then places the mesh on the current node and clears the pending mesh.
        /// </summary>
        private void ResetMesh()
        {
            if (_currentMesh == null)
                return;

            if (!_meshesIndecesMap.ContainsKey(_currentMesh))
            {
                Schema.Mesh mesh = new Schema.Mesh();

                foreach (KeyValuePair<int, AccessorIndeces> item in _currentMesh.IndecesByMaterial)
                {
                    // Example for buffer 0: positions use view 0, normals view 1 and texcoords
                    // view 2. The pre-increment then gives indices view 3.
                    int bufferViewCounter = 0;
                    // Each view index is its place among positions, normals, texcoords and indices,
                    // counted whether or not this primitive has normals or texcoords; Finish closes
                    // the gaps of views it leaves out.
                    int accessorsPerBuffer = 4;
                    Dictionary<string, int> attributes = new Dictionary<string, int>();

                    AccessorFloat accessorFloat = _currentMesh.VertecesByMaterial[item.Key];
                    // Each accessor's byte offset is the view's length before AddBytes, so each
                    // primitive's data follows the previous one. Positions also carry min and max
                    // bounds.
                    Accessor accessor = new Accessor(
                        _currentBufferIndex * accessorsPerBuffer + bufferViewCounter,
                        _currentBuffer.PositionsBuffer.byteLength,
                        ComponentType.FLOAT,
                        accessorFloat.GetComponents().Count / 3,
                        AccessorType.VEC3,
                        AccessorUtils.MaxValueForVec3(accessorFloat.GetComponents()),
                        AccessorUtils.MinValueForVec3(accessorFloat.GetComponents()));
                    int verticesAccessorIndex = GltfExt.AddAccessor(_gltf, accessor);

                    _currentBuffer.PositionsBuffer.AddBytes(accessorFloat);
                    _currentBuffer.PositionsBuffer.buffer = _currentBufferIndex;
                    attributes.Add("POSITION", verticesAccessorIndex);

                    ++bufferViewCounter;
                    if (_currentMesh.NormalsByMaterial.TryGetValue(item.Key, out var normalsAccessorFloat))
                    {
                        Accessor normalsAccessor = new Accessor(
                            _currentBufferIndex * accessorsPerBuffer + bufferViewCounter,
                            _currentBuffer.NormalsBuffer.byteLength,
                            ComponentType.FLOAT,
                            normalsAccessorFloat.GetComponents().Count / 3,
                            AccessorType.VEC3);
                        int normalsAccessorIndex = GltfExt.AddAccessor(_gltf, normalsAccessor);

                        _currentBuffer.NormalsBuffer.AddBytes(normalsAccessorFloat);
                        _currentBuffer.NormalsBuffer.buffer = _currentBufferIndex;
                        attributes.Add("NORMAL", normalsAccessorIndex);
                    }

                    ++bufferViewCounter;
                    if (_currentMesh.UvsByMaterial.TryGetValue(item.Key, out var uvsAccessorFloat))
                    {
                        int uvComponentsCount = uvsAccessorFloat.GetComponents().Count;
                        if (uvComponentsCount > 0)
                        {
                            Accessor uvsAccessor = new Accessor(
                                _currentBufferIndex * accessorsPerBuffer + bufferViewCounter,
                                _currentBuffer.TexcoordsBuffer.byteLength,
                                ComponentType.FLOAT,
                                uvComponentsCount / 2,
                                AccessorType.VEC2);
                            int uvsAccessorIndex = GltfExt.AddAccessor(_gltf, uvsAccessor);

                            _currentBuffer.TexcoordsBuffer.AddBytes(uvsAccessorFloat);
                            _currentBuffer.TexcoordsBuffer.buffer = _currentBufferIndex;
                            attributes.Add("TEXCOORD_0", uvsAccessorIndex);
                        }
                    }

                    AccessorIndeces accessorIndeces = item.Value;
                    // Indices are stored as UNSIGNED_SHORT.
                    Accessor accessorIndecesData = new Accessor(
                        _currentBufferIndex * accessorsPerBuffer + ++bufferViewCounter,
                        _currentBuffer.IndecesBuffer.byteLength,
                        ComponentType.UNSIGNED_SHORT,
                        accessorIndeces.GetComponents().Count,
                        AccessorType.SCALAR);
                    int accessorIndecesDataIndex = GltfExt.AddAccessor(_gltf, accessorIndecesData);

                    _currentBuffer.IndecesBuffer.AddBytes(accessorIndeces);
                    _currentBuffer.IndecesBuffer.buffer = _currentBufferIndex;

                    // -1 becomes null, so the primitive carries no material property in the JSON.
                    int? materialIndex = _currentMesh.GetMaterialIndex(item.Key);
                    if (materialIndex == -1)
                        materialIndex = null;

                    Schema.Primitive primitive =
                        new Schema.Primitive(attributes, accessorIndecesDataIndex, materialIndex);
                    mesh.primitives.Add(primitive);
                }

                _meshesIndecesMap.Add(_currentMesh, GltfExt.AddMesh(_gltf, mesh));
            }

            // The hidden-instance transform is used for one flush only, after which the flag is
            // cleared.
            if (_applyHiddenTransform)
            {
                _nodes.Fill(_meshesIndecesMap[_currentMesh], _hiddenInstanceTransform);
                _applyHiddenTransform = false;
            }
            else
            {
                _nodes.Fill(_meshesIndecesMap[_currentMesh], _transformations.Peek());
            }

            // Clearing this makes the next material or polymesh callback start a fresh mesh.
            _currentMesh = null;
        }

        /// <summary>
        /// Revit API doesn't provides subelements (mullions in windows or profiles in mullions etc.) in ExportContext
        /// This method collects subelements from <param name="prospectiveChildren"></param> and fills in _nodes
        /// </summary>
        /// <param name="prospectiveChildren"></param>
        private void CheckAndFillChildren(ICollection<ElementId> prospectiveChildren)
        {
            foreach (ElementId childId in prospectiveChildren)
            {
                NodeName nodeName = GetNodeName(childId);
                //Check if node belongs to selected list of categories, if yes - Fill the hierarchy with the node
                if (_legalElements.Contains(nodeName.ToString()))
                {
                    _nodes.Fill(nodeName);
                }
            }
        }

        #endregion

        /// <summary>
        /// Passing null exports all elements again.
        /// </summary>
        public void SetIds(List<ElementId> idsToExport)
        {
            this.SelectedIdsToExport = idsToExport;
        }
    }
}
