namespace GltfPluginsData.GltfExporterAPI.Schema
{
    /// <summary>
    /// Written as a string name. Each value is the number of components, which AccessorTemp reads
    /// with an int cast; so there is no MAT2, which would clash with VEC4.
    /// </summary>
    public enum AccessorType
    {
        SCALAR = 1,
        VEC2 = 2,
        VEC3 = 3,
        VEC4 = 4,
        MAT4 = 16
    }
}
