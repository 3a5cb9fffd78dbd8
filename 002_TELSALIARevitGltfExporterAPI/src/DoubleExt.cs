/*
 * Rounds doubles before casting to float for glTF output: distances optionally from feet to meters
 * (10 ft gives 3.048), angles from radians to degrees, to six or nine decimal places.
 */
using System;

namespace TELSALIA.Revit.GltfExporterAPI
{
    internal static class DoubleExt
    {
        public static float ToFloat(this double d)
        {
            return (float)Math.Round(d, ShortestMantissa);
        }

        public static float DistanceToFloat(this double d, bool convertToMeters)
        {
            if (convertToMeters)
                d = d * FootToMeter;
            return ToFloat(d);
        }

        public static float RadiansToFloatDegree(this double d)
        {
            return (float)Math.Round(d * Rad2Deg, SmallestMantissa);
        }

        const double Rad2Deg = 180 / Math.PI;
        const double FootToMeter = 0.3048;
        const int ShortestMantissa = 6;
        const int SmallestMantissa = 9; // floats have 7 
    }
}
