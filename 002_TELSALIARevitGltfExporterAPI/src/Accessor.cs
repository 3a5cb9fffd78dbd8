/*
 * Collects glTF accessor data as flat lists of raw components and turns them into bytes for a
 * binary buffer. AccessorTemp holds components of one primitive type. It checks that each added
 * element has as many components as the accessor type's integer value, and it copies the list into
 * a byte array sized from the component type. AccessorIndeces stores unsigned-short scalar indices
 * and shifts each appended polymesh's indices past those already stored. AccessorFloat appends
 * floats without the per-element count check.
 */
using GltfPluginsData.GltfExporterAPI.Schema;
using Buffer = System.Buffer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELSALIA.Revit.GltfExporterAPI
{
    internal class AccessorTemp<RawType> : IAccessor
    {
        protected AccessorType _accessorType;
        private ComponentType _componentType;
        protected List<RawType> _components;

        /// <summary>
        /// Divides by the per-element count taken from the accessor type's int value; with a value
        /// of 3, nine components give three values.
        /// </summary>
        public int NumberOfValues => _components.Count / (int)_accessorType;

        public AccessorTemp(ComponentType componentType, AccessorType accessorType)
        {
            // Only Single and UInt16 lists are matched against the declared component type; any
            // other RawType passes this check.
            if (typeof(RawType).ToString() == "System.Single" && componentType != ComponentType.FLOAT ||
                typeof(RawType).ToString() == "System.UInt16" && componentType != ComponentType.UNSIGNED_SHORT)
                throw new InvalidOperationException("Component type of the accessor does not correspond to the actual type of its components.");

            _accessorType = accessorType;
            _componentType = componentType;
            _components = new List<RawType>();
        }

        /// <summary>
        /// Length of components must be equal to _type
        /// </summary>
        /// <param name="components"></param>
        public void AddAttribute(params RawType[] components)
        {
            if ((int)_accessorType != components.Length)
                throw new InvalidOperationException("Number of components does not correspond to the accessor type.");

            _components.AddRange(components);
        }

        public byte[] GetBytes()
        {
            int tsize = 0;
            switch (_componentType)
            {
                case ComponentType.UNSIGNED_SHORT:
                    tsize = sizeof(UInt16);
                    break;
                case ComponentType.FLOAT:
                    tsize = sizeof(Single);
                    break;
                default:
                    throw new NotImplementedException();
            }

            var bytes = new Byte[_components.Count * tsize];
            // BlockCopy copies raw memory in the machine's byte order, and its count is in bytes:
            // 4 floats give 16 bytes, 6 UInt16 indices give 12.
            Buffer.BlockCopy(_components.ToArray(), 0, bytes, 0, bytes.Length);

            return bytes;
        }

        internal List<RawType> GetComponents()
        {
            return _components;
        }

        public override bool Equals(object obj)
        {
            var accessor = obj as AccessorTemp<RawType>;
            // Order matters here, and GetHashCode multiplies before adding each item, so it
            // follows the same order.
            return accessor != null &&
                   _accessorType == accessor._accessorType &&
                   _componentType == accessor._componentType &&
                   _components.SequenceEqual(accessor._components);
        }

        public override int GetHashCode()
        {
            var hashCode = -2120362465 + (int)_accessorType + (int)_componentType;
            if (_components != null)
            {
                hashCode += _components.Count;
                foreach (var item in _components)
                {
                    hashCode *= -1521134295;
                    if (item != null)
                        hashCode += item.GetHashCode();
                }
            }
            return hashCode;
        }
    }

    internal class AccessorIndeces : AccessorTemp<UInt16>
    {
        public AccessorIndeces() : base(ComponentType.UNSIGNED_SHORT, AccessorType.SCALAR)
        {
        }

        public void AddIndecesOfPolymesh(List<UInt16> indeces)
        {
            // The offset is one past the largest stored index: with [0,1,2,2,1,3] stored, a new
            // [0,1,2] becomes [4,5,6]. The caller's list is changed in place before it is
            // appended.
            UInt16 maxIndexInPreviousArrays = 0;
            if (_components.Count > 0)
                maxIndexInPreviousArrays = (UInt16)(_components.Max() + 1);

            for (int i = 0; i < indeces.Count; i++)
                indeces[i] = (UInt16)(indeces[i] + maxIndexInPreviousArrays);

            _components.AddRange(indeces);
        }
    }

    internal class AccessorFloat : AccessorTemp<Single>
    {
        public AccessorFloat(AccessorType accessorType) : base(ComponentType.FLOAT, accessorType)
        {
        }

        /// <summary>
        /// Hides rather than overrides the base method, so the count check is skipped only when the
        /// call goes through an AccessorFloat reference.
        /// </summary>
        public new void AddAttribute(params Single[] components)
        {
            _components.AddRange(components);
        }
    }
}
