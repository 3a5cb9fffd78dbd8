using System.Drawing;

namespace GltfPluginsData.GltfExporterAPI;

    internal static class ColorUtils
{
    /// <summary>
	/// Returns the RGBA components of a color as a float array.
	/// </summary>
	/// <param name="color">System.Drawing.Color</param>
    /// <returns>A float array of the RGBA components in the range 0 to 1.</returns>
    public static float[] ConvertRGBAColorToArray(Color color)
    {
        return new float[] { color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f };
    }
}
