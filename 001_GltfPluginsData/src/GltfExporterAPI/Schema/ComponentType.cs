namespace GltfPluginsData.GltfExporterAPI.Schema
{
    /// <summary>
    /// Written as a number, so the values are the glTF accessor componentType codes.
    /// </summary>
    public enum ComponentType
    {
        BYTE = 5120,
        UNSIGNED_BYTE = 5121,
        SHORT = 5122,
        UNSIGNED_SHORT = 5123,
        UNSIGNED_INT = 5125,
        FLOAT = 5126
    }
}
