namespace GltfPluginsData.GltfExporterAPI.Schema
{
    /// <summary>
    /// Names are written as strings through ToString(), e.g. "BLEND".
    /// </summary>
    public enum AlphaMode
    {
        OPAQUE,
        MASK,
        BLEND
    }
}
