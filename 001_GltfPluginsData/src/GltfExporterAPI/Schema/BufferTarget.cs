namespace GltfPluginsData.GltfExporterAPI.Schema
{
    /// <summary>
    /// Written as a number, so the values are the glTF bufferView target codes.
    /// </summary>
    public enum BufferTarget
    {
        ARRAY_BUFFER = 34962,
        ELEMENT_ARRAY_BUFFER = 34963
    }
}
