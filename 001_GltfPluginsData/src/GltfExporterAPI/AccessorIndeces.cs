using System.Collections.Generic;
using System.Linq;
using GltfPluginsData.GltfExporterAPI.Schema;

namespace GltfPluginsData.GltfExporterAPI;

    internal class AccessorIndeces : AccessorTemp<ushort>
{
    public AccessorIndeces() :
    base(ComponentType.UNSIGNED_SHORT, AccessorType.SCALAR)
    {
    }

    /// <summary>
    /// Adds indices of the polymesh (faces). Indices is the array of vertex indices that is used
    /// to index the positions array. After adding of each set of indices the method adjusts them
    /// to avoid redundant vertex duplication in the bufferView.
    /// For example:
    /// indices = 0, 1, 2, 0, 2, 3
    /// Revit gives face [0, 1, 2] and face [0, 2, 3].
    /// Without this method the accessor would fill 12 vertices of the bufferView. While with
    /// this method just first 4 vertices are filled in the bufferView and accessor's
    /// vertex count remains equal 3.
    /// </summary>
    /// <param name="indeces">indices of the polymesh</param>
    public void AddIndecesOfPolymesh(List<ushort> indeces)
    {
        // Max value + 1 = number of added vertices to which polymesh's indices should be added.
        // Past 65535 vertices the sums no longer fit an unsigned short and throw.
        ushort numberOfAdded = 0;
        if (_components.Count > 0)
        {
            numberOfAdded = checked((ushort)(_components.Max() + 1));
        }
        for (int i = 0; i < indeces.Count; i++)
        {
            indeces[i] = checked((ushort)(indeces[i] + numberOfAdded));
        }
        _components.AddRange(indeces);
    }
}
