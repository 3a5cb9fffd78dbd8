namespace GltfPluginsData.GltfExporterAPI.Utilities
{
    /// <summary>
    /// An export that can be stopped: setting Cancel makes the context's IsCanceled answer true.
    /// </summary>
    public interface ICancelable
    {
        bool Cancel { get; set; }
    }
}
