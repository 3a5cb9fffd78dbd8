using System.Collections.Generic;
using System.Linq;
using Schema = GltfPluginsData.GltfExporterAPI.Schema;
namespace TELSALIA.Revit.GltfExporterAPI
{
  /// <summary>
  /// Collects exported geometry grouped by mesh name and material, and holds the byte buffers later
  /// written to the binary blob; NormalBuffer and TexcoordBuffer stay null unless set, which turns
  /// those attributes off.
  /// </summary>
  internal class GltfHelper
  {
    public List<byte> NormalBuffer;
    public List<byte> TexcoordBuffer;

    public Dictionary<string, Polymesh> Meshes { get; }

    public List<byte> BinaryBlobBytes = new List<byte>();
    public List<byte> PositionBuffer = new List<byte>();
    public List<byte> IndecesBuffer = new List<byte>();

    public GltfHelper()
    {
      Meshes = new Dictionary<string, Polymesh>();
    }

    /// <summary>
    /// Per-axis maximum over a flat x,y,z list; the list must hold at least one vertex and a length
    /// that is a multiple of 3.
    /// </summary>
    public float[] MaxValueForVec3(List<float> list)
    {
      float[] max = new float[3];
      max[0] = list[0];
      max[1] = list[1];
      max[2] = list[2];

      for (int i = 3; i < list.Count; i += 3)
      {
        if (list[i] > max[0])
        {
          max[0] = list[i];
        }
        if (list[i + 1] > max[1])
        {
          max[1] = list[i + 1];
        }
        if (list[i + 2] > max[2])
        {
          max[2] = list[i + 2];
        }
      }
      return max;
    }

    /// <summary>
    /// Per-axis minimum over a flat x,y,z list, with the same length rules as MaxValueForVec3.
    /// </summary>
    public float[] MinValueForVec3(List<float> list)
    {
      float[] min = new float[3];
      min[0] = list[0];
      min[1] = list[1];
      min[2] = list[2];

      for (int i = 3; i < list.Count; i += 3)
      {
        if (list[i] < min[0])
        {
          min[0] = list[i];
        }
        if (list[i + 1] < min[1])
        {
          min[1] = list[i + 1];
        }
        if (list[i + 2] < min[2])
        {
          min[2] = list[i + 2];
        }
      }

      return min;
    }

    public void AddPolymesh(string groupName, string materialName, ushort[] indices, int verticesNumber, float[] vertices, float[] normals, float[] uvs)
    {
      if (!Meshes.ContainsKey(groupName))
      {
        Meshes.Add(groupName, new Polymesh());
      }
      // Geometry with the same group name is merged into one mesh; data with the same material
      // within it is merged into one primitive.
      Meshes[groupName].Name = groupName;
      Meshes[groupName].AddPrimitive(materialName, indices, vertices, normals, uvs);
    }
  }

  /// <summary>
  /// One mesh under construction: primitives keyed by material name, plus the running count of
  /// vertices added.
  /// </summary>
  internal class Polymesh
  {
    public string Name { get; set; }
    public Dictionary<string, PrimitiveTemp> Primitives { get; }
    public int VerticesNumber { get; private set; }

    public Polymesh()
    {
      Primitives = new Dictionary<string, PrimitiveTemp>();
    }

    /// <summary>
    /// Adds the primitive.
    /// </summary>
    /// <param name="materialName">Material's name.</param>
    /// <param name="indices">Indices.</param>
    /// <param name="vertices">Vertices.</param>
    /// <param name="uvs">Uvs.</param>
    public void AddPrimitive(string materialName, ushort[] indices, float[] vertices, float[] normals, float[] uvs)
    {
      if (!Primitives.ContainsKey(materialName))
      {
        Primitives.Add(materialName, new PrimitiveTemp());
      }

      Primitives[materialName].AddToPrimitive(indices, vertices, normals, uvs);
      // Three floats per vertex, so 9 floats add 3 vertices.
      VerticesNumber += vertices.Length/3;
    }
  }
  /// <summary>
  /// Geometry for one material, kept as flat float lists and 16-bit indices until converted to
  /// bytes.
  /// </summary>
  internal class PrimitiveTemp
  {
    /// <summary>
    /// Indices of vertices
    /// </summary>
    public List<ushort> Indices;
    public List<float> Vertices;
    public List<float> Normals;
    public List<float> Uvs;

    public PrimitiveTemp()
    {
      Indices = new List<ushort>();
      Vertices = new List<float>();
      Normals = new List<float>();
      Uvs = new List<float>();
    }

    public void AddToPrimitive(ushort[] indices, float[] vertices, float[] normals, float[] uvs)
    {
      ushort offset = 0;
      // Starting offset can only be determined by the previous material-related meshes
      if (Indices.Count > 0)
      {
        // New indices start after the highest index already stored, e.g. existing max 7 gives
        // offset 8. This assumes every earlier vertex is referenced; the ushort cast wraps past
        // 65535.
        offset = (ushort)(Indices.Max() + 1);
      }

      for (int i = 0; i < indices.Length; i++)
      {
        // Offset the index of the vertex in order to read correctly from the buffers
        indices[i] += offset;
      }
      Indices.AddRange(indices);
      Vertices.AddRange(vertices);

      if (normals != null)
      {
        Normals.AddRange(normals);
      }

      // Uvs - material dependent
      if (uvs != null)
      {
        Uvs.AddRange(uvs);
      }
    }

    public byte[] GetIndicesAsBytes(out int count)
    {
      count = Indices.Count;
      byte[] indicesByte = new byte[Indices.Count * 2];
      // BlockCopy copies raw memory, so the bytes come out in the machine's byte order, two per
      // index.
      System.Buffer.BlockCopy(Indices.ToArray(), 0, indicesByte, 0, indicesByte.Length);

      return indicesByte;
    }

    public byte[] GetVerticesAsBytes(out int count)
    {
      count = Vertices.Count / 3;
      byte[] verticesByte = new byte[Vertices.Count * 4];
      System.Buffer.BlockCopy(Vertices.ToArray(), 0, verticesByte, 0, verticesByte.Length);

      return verticesByte;
    }

    public byte[] GetNormalsAsBytes(out int count)
    {
      count = 0;
      if (Normals.Count == 0)
      {
        // Returns null when empty, and AddRange on the caller's side then throws; normals must be
        // supplied for every primitive when a normal buffer is used.
        return null;
      }

      count = Normals.Count / 3;
      byte[] normalsByte = new byte[Normals.Count * 4];
      System.Buffer.BlockCopy(Normals.ToArray(), 0, normalsByte, 0, normalsByte.Length);

      return normalsByte;
    }

    public byte[] GetUvsAsBytes(out int count)
    {
      count = 0;
      if (Uvs.Count == 0)
      {
        // Same null return as for normals when no UVs were added.
        return null;
      }

      count = Uvs.Count / 2;
      byte[] uvsByte = new byte[Uvs.Count * 4];
      System.Buffer.BlockCopy(Uvs.ToArray(), 0, uvsByte, 0, uvsByte.Length);

      return uvsByte;
    }
  }
  /// <summary>
  /// Per-mesh data split into primitives by material, where one material can own several primitives
  /// once the vertex limit is reached; dictionary keys are primitive indices, not material indices.
  /// </summary>
  internal class MeshTemp
  {
    public Dictionary<int,AccessorIndeces> IndecesByMaterial;
    public Dictionary<int, AccessorFloat> VertecesByMaterial;
    public Dictionary<int, AccessorFloat> NormalsByMaterial;
    public Dictionary<int, AccessorFloat> UvsByMaterial;

    public GltfExportSettings Settings { get; private set; }
    List<int> _materialIndeces;
    int _currentPrimitiveIndex;

    /// <summary>
    /// Default constructor
    /// </summary>
    /// <param name="settings">Exporter setting file</param>
    public MeshTemp(GltfExportSettings settings)
    {
      // Initialize object collections
      IndecesByMaterial = new Dictionary<int, AccessorIndeces>();
      VertecesByMaterial = new Dictionary<int, AccessorFloat>();
      NormalsByMaterial = new Dictionary<int, AccessorFloat>();
      UvsByMaterial = new Dictionary<int, AccessorFloat>();
      _materialIndeces = new List<int>();

      // Store export parameters
      Settings = settings;
    }

    /// <summary>
    /// Prepares primitive index and mesh vertices count for new data. Method is called before any actual data is added to a mesh
    /// </summary>
    /// <param name="materialIndex">Material index to check if primitive is suitable</param>
    /// <param name="numberOfVerticesToAdd">Number of vertices to be checked against exporter setting limits</param>
    public void PreparePrimitive(int materialIndex, int numberOfVerticesToAdd)
    {
      // Check primitives with given material index
      var index = _materialIndeces.LastIndexOf(materialIndex);
      // Check simple condition for undividible vertex number
      if (numberOfVerticesToAdd + 1 > Settings.MeshVerticesCountLimit)
      {
        throw new System.InvalidOperationException("Can't export the element, because it has too many vertices.");
      }
      // Create a new primitive if no primitives with given material
      else if (index == -1)
      {
        _materialIndeces.Add(materialIndex);
        index = _materialIndeces.Count - 1;
      }
      // Check primitive mesh vertices count
      else if (PrimitiveVerticesCount(index) + numberOfVerticesToAdd + 1 > Settings.MeshVerticesCountLimit)
      {
        _materialIndeces.Add(materialIndex);
        index = _materialIndeces.Count - 1;
      }
      _currentPrimitiveIndex = index;
    }

    /// <summary>
    /// Gets material index by primitive index
    /// </summary>
    /// <param name="primitiveIndex">Primitive index</param>
    /// <returns></returns>
    public int GetMaterialIndex(int primitiveIndex)
    {
      return _materialIndeces[primitiveIndex];
    }

    /// <summary>
    /// Calculates primitive mesh vertices count
    /// </summary>
    /// <param name="primitiveIndex">Primitive index</param>
    /// <returns>return 0 if primitive does not exist</returns>
    private int PrimitiveVerticesCount(int primitiveIndex)
    {
      if (!VertecesByMaterial.ContainsKey(primitiveIndex))
      {
        return 0;
      }
      return VertecesByMaterial[primitiveIndex].NumberOfValues;
    }

    /// <summary>
    /// Adds face indeces list to mesh
    /// </summary>
    /// <param name="materialIndex">Material index</param>
    /// <param name="indeces">Indeces list for a face</param>
    public void AddIndeces(int materialIndex, List<int> indeces)
    {
      // Create accessor if none exists in current primitive index
      if (!IndecesByMaterial.ContainsKey(_currentPrimitiveIndex))
      {
        AccessorIndeces accessorIndeces = new AccessorIndeces();
        IndecesByMaterial.Add(_currentPrimitiveIndex, accessorIndeces);
      }
      // Add Indeces to data
      IndecesByMaterial[_currentPrimitiveIndex].AddIndecesOfPolymesh(indeces.Select(i => (ushort)i).ToList());
    }

    /// <summary>
    /// Adds vertices list to mesh
    /// </summary>
    /// <param name="materialIndex">Material index</param>
    /// <param name="verteces">Vertices list for a face</param>
    public void AddVerteces(int materialIndex, List<float> verteces)
    {
      // Create accessor if none exists in current primitive index
      if (!VertecesByMaterial.ContainsKey(_currentPrimitiveIndex))
      {
        AccessorFloat accessorFloat = new AccessorFloat(Schema.AccessorType.VEC3);
        VertecesByMaterial.Add(_currentPrimitiveIndex, accessorFloat);
      }
      // Add vertex to data
      foreach (var vertex in verteces)
      {
        VertecesByMaterial[_currentPrimitiveIndex].AddAttribute(new float[] { vertex });
      }
    }

    /// <summary>
    /// Adds normals list to mesh, compares methods signatures are not the same in order to make nice function call possible.
    /// </summary>
    /// <param name="materialIndex">Material index</param>
    /// <param name="normals">Normals list for a face</param>
    public void AddNormals(int materialIndex, List<float> normals)
    {
      // Create accessor if none exists in current primitive index
      if (!NormalsByMaterial.ContainsKey(_currentPrimitiveIndex))
      {
        AccessorFloat accessorFloat = new AccessorFloat(Schema.AccessorType.VEC3);
        NormalsByMaterial.Add(_currentPrimitiveIndex, accessorFloat);
      }
      // Add normal to data
      foreach (var normal in normals)
      {
        NormalsByMaterial[_currentPrimitiveIndex].AddAttribute(new float[] { normal });
      }
    }

    /// <summary>
    /// Adds Uv list to mesh, compares methods signatures are not the same in order to make nice function call possible.
    /// </summary>
    /// <param name="materialIndex">Material index</param>
    /// <param name="uvs">Uv list for a face</param>
    public void AddUvs(int materialIndex, List<float> uvs)
    {
      // Create accessor if none exists in current primitive index
      if (!UvsByMaterial.ContainsKey(_currentPrimitiveIndex))
      {
        AccessorFloat accessorFloat = new AccessorFloat(Schema.AccessorType.VEC2);
        UvsByMaterial.Add(_currentPrimitiveIndex, accessorFloat);
      }
      // Add Uv to data
      foreach (var uv in uvs)
      {
        UvsByMaterial[_currentPrimitiveIndex].AddAttribute(new float[] { uv });
      }
    }
    /// <summary>
    /// Check is mesh equals to a given object
    /// </summary>
    /// <param name="obj">Object to check its equality with mesh</param>
    /// <returns>True if meshes are equal, False if not</returns>
    public override bool Equals(object obj)
    {
      MeshTemp other = obj as MeshTemp;
      // Compares indices, vertices and UVs in dictionary enumeration order; normals are not
      // compared.
      return other != null
        // Indeces
        && other.IndecesByMaterial.Count == IndecesByMaterial.Count
        && other.IndecesByMaterial.Values.SequenceEqual(IndecesByMaterial.Values)
        && other.IndecesByMaterial.Keys.SequenceEqual(IndecesByMaterial.Keys)
        // Vertices
        && other.VertecesByMaterial.Count == VertecesByMaterial.Count
        && other.VertecesByMaterial.Values.SequenceEqual(VertecesByMaterial.Values)
        && other.VertecesByMaterial.Keys.SequenceEqual(VertecesByMaterial.Keys)
        // Uvs
        && other.UvsByMaterial.Count == UvsByMaterial.Count
        && other.UvsByMaterial.Values.SequenceEqual(UvsByMaterial.Values)
        && other.UvsByMaterial.Keys.SequenceEqual(UvsByMaterial.Keys);
    }
    /// <summary>
    /// Calculate hash code for mesh
    /// </summary>
    /// <returns>Hash code integer</returns>
    public override int GetHashCode()
    {
      // Combines entry hashes in enumeration order, matching Equals; overflow simply wraps in
      // unchecked arithmetic.
      int hash = 272649438;
      // Indeces
      hash += IndecesByMaterial.Count;
      foreach (var item in IndecesByMaterial)
      {
        hash = hash * -1521134295 + item.Key.GetHashCode() + item.Value.GetHashCode();
      }
      // Vertices
      hash += VertecesByMaterial.Count;
      foreach (var item in VertecesByMaterial)
      {
        hash = hash * -1521134295 + item.Key.GetHashCode() + item.Value.GetHashCode();
      }
      // Uvs
      hash += UvsByMaterial.Count;
      foreach (var item in UvsByMaterial)
      {
        hash = hash * -1521134295 + item.Key.GetHashCode() + item.Value.GetHashCode();
      }
      return hash;
    }
  }
}
