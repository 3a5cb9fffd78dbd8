using System.Collections.Generic;
using GltfPluginsData.GltfExporterAPI.Schema;

namespace GltfPluginsData.GltfExporterAPI;

    internal class AccessorFloat : AccessorTemp<float>
{
    public AccessorFloat(AccessorType accessorType) :
    base(ComponentType.FLOAT, accessorType)
    {
    }

    /// <summary>
    /// Adds a 3D vector, a 4D vector, a Matrix4x4 or attributes to the accessor.
    /// </summary>
    /// <param name="components">Vector attributes (3 or 4 floats or 16 for Matrix4x4).</param>
    public new void AddAttribute(params float[] components)
    {
        _components.AddRange(components);
    }
    }
