using System;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    /// <summary>
    /// Compares by source, so List.Contains and IndexOf find a texture already listed.
    /// </summary>
    [Serializable]
    public class Texture : IEquatable<Texture>
    {
        /// <summary>
        /// Index into the Images list.
        /// </summary>
        public int source;

        public Texture(int source)
        {
            this.source = source;
        }

        public Texture() { }

        public bool Equals(Texture other)
        {
            return other != null && source == other.source;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Texture);
        }

        public override int GetHashCode()
        {
            return source;
        }
    }
}
