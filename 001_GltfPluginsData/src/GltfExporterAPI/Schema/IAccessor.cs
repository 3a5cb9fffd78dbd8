namespace GltfPluginsData.GltfExporterAPI.Schema
{
    /// <summary>
    /// Source of raw accessor bytes that BufferView.AddBytes appends.
    /// </summary>
    public interface IAccessor
    {
        byte[] GetBytes();
    }
}
