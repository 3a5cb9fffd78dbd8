/*
 * Collects the glTF accessors of one mesh per primitive and splits a material's geometry over
 * several primitives when the vertex limit from the export settings would be passed.
 * PreparePrimitive picks or creates a primitive slot and makes it current. AddIndeces,
 * AddVerteces, AddNormals and AddUvs then append to the accessors under that slot, so each batch
 * of data must follow a PreparePrimitive call. All four dictionaries use the primitive index as
 * key, and GetMaterialIndex maps that index back to its material. Equals and GetHashCode compare
 * two collected meshes by content.
 */
using GltfPluginsData.GltfExporterAPI.Schema;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GltfPluginsData.GltfExporterAPI
{
    /// <summary>
    /// A temporary data holder (and, incidentally a rough version of how semantists can be organized)
    /// </summary>
    class MeshTemp
    {
        // Stores accessors mapped to primitive by primitive indices
        public Dictionary<int, AccessorIndeces> IndecesByMaterial;
        /// <summary>
        /// PreparePrimitive reads this vertex accessor's NumberOfValues to decide whether a
        /// primitive is full.
        /// </summary>
        public Dictionary<int, AccessorFloat> VertecesByMaterial;
        public Dictionary<int, AccessorFloat> NormalsByMaterial;
        public Dictionary<int, AccessorFloat> UvsByMaterial;

        // Helper variable to manage overhead
        private List<int> _materialIndeces;
        /// <summary>
        /// The primitive slot that the Add methods write to. Only PreparePrimitive sets it, and it
        /// is 0 before the first call.
        /// </summary>
        private int _currentPrimitiveIndex;
        private int _hash;
        private bool _lock;

        public GltfExportSettings Settings { get; private set; }

        public MeshTemp(GltfExportSettings settings)
        {
            IndecesByMaterial = new Dictionary<int, AccessorIndeces>();
            VertecesByMaterial = new Dictionary<int, AccessorFloat>();
            NormalsByMaterial = new Dictionary<int, AccessorFloat>();
            UvsByMaterial = new Dictionary<int, AccessorFloat>();
            // A position in this list is a primitive index and the value is that primitive's
            // material, so a material split over several primitives appears more than once.
            _materialIndeces = new List<int>();
            Settings = settings;
        }

        /// <summary>
        /// The search runs from the end, so a material that has already overflowed keeps filling
        /// its newest primitive. Example with a limit of 100: primitive 0 holds material 7 and
        /// reports 60; adding 50 gives 60 + 50 + 1 = 111 &gt; 100, so material 7 is appended again
        /// as primitive 1, which becomes current. Later calls for material 7 then check primitive
        /// 1.
        /// </summary>
        public void PreparePrimitive(int materialIndex, int numberOfVerticesToAdd)
        {
            int tempIndex = _materialIndeces.LastIndexOf(materialIndex);
            if (tempIndex == -1)
            {
                _materialIndeces.Add(materialIndex);
                tempIndex = _materialIndeces.Count - 1;
            }
            else
            {
                // A batch whose own count plus one passes the limit could not fit even an empty
                // primitive, so it throws here.
                if(numberOfVerticesToAdd + 1 > Settings.MeshVerticesCountLimit) 
                {
                    throw new InvalidOperationException("Can't export the element, because it has too many vertices.");
                }
                if (PrimitiveVerticesCount(tempIndex) + numberOfVerticesToAdd + 1 > Settings.MeshVerticesCountLimit)
                {
                    _materialIndeces.Add(materialIndex);
                    tempIndex = _materialIndeces.Count - 1;
                }
            }

            _currentPrimitiveIndex = tempIndex;
        }

        public int GetMaterialIndex(int primitiveIndex)
        {
            return _materialIndeces[primitiveIndex];
        }

        /// <summary>
        /// Returns zero for a primitive that has no vertex accessor yet, as between
        /// PreparePrimitive and its first AddVerteces.
        /// </summary>
        private int PrimitiveVerticesCount(int primitiveIndex)
        {
            return !VertecesByMaterial.ContainsKey(primitiveIndex) 
                ? 0 
                : VertecesByMaterial[primitiveIndex].NumberOfValues;
        }

        /// <summary>
        /// Creates the index accessor for the current primitive on first use, then appends the
        /// converted batch through AddIndecesOfPolymesh.
        /// </summary>
        public void AddIndeces(int materialIndex, List<int> indeces)
        {
            if (!IndecesByMaterial.ContainsKey(_currentPrimitiveIndex))
            {
                AccessorIndeces indecesAccessor = new AccessorIndeces();
                IndecesByMaterial.Add(_currentPrimitiveIndex, indecesAccessor);
            }
            // Indices above 65535 do not fit an unsigned short, so the checked cast throws for them.
            IndecesByMaterial[_currentPrimitiveIndex].AddIndecesOfPolymesh(indeces.Select(i => checked((ushort)i)).ToList());
        }

        /// <summary>
        /// Each float is appended on its own, so the list holds flat coordinates, and the accessor
        /// is created as VEC3.
        /// </summary>
        public void AddVerteces(int materialIndex, List<float> verteces)
        {
            if (!VertecesByMaterial.ContainsKey(_currentPrimitiveIndex))
            {
                AccessorFloat verticesAccessor = new AccessorFloat(AccessorType.VEC3);
                VertecesByMaterial.Add(_currentPrimitiveIndex, verticesAccessor);
            }
            foreach (float vt in verteces)
            {
                VertecesByMaterial[_currentPrimitiveIndex].AddAttribute(vt);
            }
        }

        public void AddNormals(int materialIndex, List<float> normals)
        {
            if (!NormalsByMaterial.ContainsKey(_currentPrimitiveIndex))
            {
                AccessorFloat normalsAccessor = new AccessorFloat(AccessorType.VEC3);
                NormalsByMaterial.Add(_currentPrimitiveIndex, normalsAccessor);
            }
            foreach (float normal in normals)
            {
                NormalsByMaterial[_currentPrimitiveIndex].AddAttribute(normal);
            }
        }

        /// <summary>
        /// The UV accessor is VEC2, so the list holds flat U, V pairs.
        /// </summary>
        public void AddUvs(int materialIndex, List<float> uvs)
        {
            if (!UvsByMaterial.ContainsKey(_currentPrimitiveIndex))
            {
                AccessorFloat uvsAccessor = new AccessorFloat(AccessorType.VEC2);
                UvsByMaterial.Add(_currentPrimitiveIndex, uvsAccessor);
            }
            foreach (float uv in uvs)
            {
                UvsByMaterial[_currentPrimitiveIndex].AddAttribute(uv);
            }
        }

        /// <summary>
        /// Compares indices, vertices and UVs per primitive using the accessors' own Equals. Keys
        /// must come in the same order in both meshes, because SequenceEqual is order sensitive.
        /// </summary>
        public override bool Equals(object obj)
        {

            MeshTemp item = obj as MeshTemp;
            return item != null 
                && item.IndecesByMaterial.Count == IndecesByMaterial.Count 
                && item.IndecesByMaterial.Values.SequenceEqual(IndecesByMaterial.Values)
                && item.IndecesByMaterial.Keys.SequenceEqual(IndecesByMaterial.Keys)
                && item.VertecesByMaterial.Count == VertecesByMaterial.Count
                && item.VertecesByMaterial.Values.SequenceEqual(VertecesByMaterial.Values)
                && item.VertecesByMaterial.Keys.SequenceEqual(VertecesByMaterial.Keys)
                && item.UvsByMaterial.Count == UvsByMaterial.Count
                && item.UvsByMaterial.Values.SequenceEqual(UvsByMaterial.Values)
                && item.UvsByMaterial.Keys.SequenceEqual(UvsByMaterial.Keys);
        }

        /// <summary>
        /// Folds each dictionary's count and every key and value hash into one running value with
        /// the same multiplier. Overflow wraps unless the project turns on checked arithmetic.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 272649438 + IndecesByMaterial.Count;
            foreach (var keyValuePair in IndecesByMaterial)
            {
                hashCode = hashCode * -1521134295 + keyValuePair.Key.GetHashCode() + keyValuePair.Value.GetHashCode();
            }
            hashCode += VertecesByMaterial.Count;
            foreach (var keyValuePair in VertecesByMaterial)
            {
                hashCode = hashCode * -1521134295 + keyValuePair.Key.GetHashCode() + keyValuePair.Value.GetHashCode();
            }
            hashCode += UvsByMaterial.Count;
            foreach (var keyValuePair in UvsByMaterial)
            {
                hashCode = hashCode * -1521134295 + keyValuePair.Key.GetHashCode() + keyValuePair.Value.GetHashCode();
            }
            return hashCode;
        }
    }
}
