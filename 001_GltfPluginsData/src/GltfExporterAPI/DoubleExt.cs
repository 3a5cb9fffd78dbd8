using System;

namespace GltfPluginsData.GltfExporterAPI;

    internal static class DoubleExt
{
    public static float ToFloat(this double d)
    {
        return (float)Math.Round(d, 6);
    }

    public static float DistanceToFloat(this double d, bool convertToMeters)
    {
        // Converts feet to meters.
        if (convertToMeters)
        {
            d *= 0.3048;
        }
        return d.ToFloat();
    }

    public static float RadiansToFloatDegree(this double d)
    {
        return (float)Math.Round(d * (180 / Math.PI), 9);
    }
}
