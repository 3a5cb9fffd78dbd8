using System;
using System.Collections.Generic;
using System.Linq;
using GltfPluginsData.GltfExporterAPI.Schema;
using Buffer = System.Buffer;

namespace GltfPluginsData.GltfExporterAPI;

    internal class AccessorTemp<RawType> : IAccessor
{
    protected AccessorType _accessorType;
    private ComponentType _componentType;
    protected List<RawType> _components;

    /// <summary>
    /// Number of values (vectors 2, 3, 4 or a scalar value).
    /// </summary>
    public int NumberOfValues
    {
        get
        {
            return _components.Count / (int)_accessorType;
        }
    }

    public AccessorTemp(ComponentType componentType, AccessorType accessorType)
    {
        if (typeof(RawType).ToString() == "System.Single" && componentType != ComponentType.FLOAT ||
            typeof(RawType).ToString() == "System.UInt16" && componentType != ComponentType.UNSIGNED_SHORT)
        {
            throw new InvalidOperationException(
                "Component type of the accessor does not correspond to the actual type of its components.");
        }

        _accessorType = accessorType;
        _componentType = componentType;
        _components = new List<RawType>();
    }

    /// <summary>
    /// Adds a 3D vector, a 4D vector, a Matrix4x4 or attributes to the accessor.
    /// </summary>
    /// <param name="components"></param>
    public void AddAttribute(params RawType[] components)
    {
        if (!((int)_accessorType).Equals(components.Length))
        {
            throw new InvalidOperationException("Number of components does not correspond to the accessor type.");
        }
        _components.AddRange(components);
    }

    /// <summary>
    /// Returns an array of the accessor's bytes.
    /// </summary>
    /// <returns>An array of the accessor's bytes.</returns>
    public byte[] GetBytes()
    {
        int componentBytesSize;
        switch (_componentType)
        {
            case ComponentType.UNSIGNED_SHORT:
                componentBytesSize = 2;
                break;
            case ComponentType.FLOAT:
                componentBytesSize = 4;
                break;
            default:
                throw new NotImplementedException();
        }

        var bytes = new byte[_components.Count * componentBytesSize];
        Buffer.BlockCopy(_components.ToArray(), 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Returns the accessor's components.
    /// </summary>
    /// <returns>Component's accessor.</returns>
    internal List<RawType> GetComponents()
    {
        return _components;
    }

    public override bool Equals(object obj)
    {
        if (!(obj is AccessorTemp<RawType> accessor))
        {
            return false;
        }

        return _accessorType.Equals(accessor._accessorType)
          && _componentType.Equals(accessor._componentType)
          && _components.SequenceEqual(accessor._components);
    }

    public override int GetHashCode()
    {
        const int someHashNumber = -1521134295;
        int hashCode = -2120362465 + (int)_accessorType + (int)_componentType;
        if (_components != null)
        {
            hashCode += _components.Count;
            foreach (var component in _components)
            {
                hashCode *= someHashNumber;
                if (component != null)
                {
                    hashCode += component.GetHashCode();
                }
            }
        }
        return hashCode;
    }
}
