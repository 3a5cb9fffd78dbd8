using System;

namespace GltfPluginsData.GltfExporterAPI;

    internal static class DoubleExt
{
    public static float ToFloat(this double d)
    {
        float f = (float)Math.Round(d, 6);
        return f;
    }

    public static float DistanceToFloat(this double d, bool convertToMeters)
    {
        // Converts feet to meters.
        if (convertToMeters)
        {
            d *= 0.3048;
        }
        float f = d.ToFloat();
        return f;
    }

    public static float RadiansToFloatDegree(this double d)
    {
        float f = (float)Math.Round(d * (180 / Math.PI), 9);
        return f;
    }
}
