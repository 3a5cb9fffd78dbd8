using System;

namespace GltfPluginsData.GltfExporterAPI.Schema
{
    /// <summary>
    /// Compares by uri, so List.Contains and IndexOf find an image already listed.
    /// </summary>
    [Serializable]
    public class Image : IEquatable<Image>
    {
        public string uri;

        public Image(string uri)
        {
            this.uri = uri;
        }

        public Image() { }

        public bool Equals(Image other)
        {
            return other != null && string.Equals(uri, other.uri, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Image);
        }

        public override int GetHashCode()
        {
            // Must agree with Equals: the same ordinal hash for equal uris, and 0 for a null uri,
            // so two images with no uri are equal and hash alike.
            return uri == null ? 0 : StringComparer.Ordinal.GetHashCode(uri);
        }
    }
}
