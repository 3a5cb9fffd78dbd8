using System;

namespace RevitExportV3.Export3Dtiles.Tileset
{
    /// <summary>The WGS84 ellipsoid: semi-major axis in metres and flattening.</summary>
    public class ellip_WGS84
    {
        public double a = 6378137;
        public double f = 1 / 298.257223563;
    }

    /// <summary>A Gauss–Krüger projection: scale 1 on the central meridian CenterL (degrees), false easting 500 km.</summary>
    public class NEWProject
    {
        public double CenterL { get; set; }
    }

    /// <summary>Degrees.</summary>
    public class LongAndLat
    {
        public double longitude;
        public double latitude;
    }

    public static class TransformCoord
    {
        /// <summary>
        /// Inverse Gauss–Krüger projection to degrees. x is the easting (with the 500 km false easting)
        /// and y the northing, in metres, as the windows pass Revit's east-west and north-south values.
        /// </summary>
        public static LongAndLat XY2BL(double x, double y, ellip_WGS84 ellipsoid, NEWProject projection)
        {
            double a = ellipsoid.a, e2 = ellipsoid.f * (2 - ellipsoid.f), ep2 = e2 / (1 - e2);
            double e1 = (1 - Math.Sqrt(1 - e2)) / (1 + Math.Sqrt(1 - e2));
            // The footpoint latitude: the latitude whose meridian arc from the equator is y.
            double mu = y / (a * (1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256));
            double phi = mu + (3 * e1 / 2 - 27 * Math.Pow(e1, 3) / 32) * Math.Sin(2 * mu)
                + (21 * e1 * e1 / 16 - 55 * Math.Pow(e1, 4) / 32) * Math.Sin(4 * mu)
                + 151 * Math.Pow(e1, 3) / 96 * Math.Sin(6 * mu) + 1097 * Math.Pow(e1, 4) / 512 * Math.Sin(8 * mu);
            double sin = Math.Sin(phi), cos = Math.Cos(phi), t = Math.Pow(Math.Tan(phi), 2), c = ep2 * cos * cos;
            double w = 1 - e2 * sin * sin, n = a / Math.Sqrt(w), r = a * (1 - e2) / (w * Math.Sqrt(w)), d = (x - 500000) / n;
            double latitude = phi - n * Math.Tan(phi) / r * (d * d / 2
                - (5 + 3 * t + 10 * c - 4 * c * c - 9 * ep2) * Math.Pow(d, 4) / 24
                + (61 + 90 * t + 298 * c + 45 * t * t - 252 * ep2 - 3 * c * c) * Math.Pow(d, 6) / 720);
            double longitude = (d - (1 + 2 * t + c) * Math.Pow(d, 3) / 6
                + (5 - 2 * c + 28 * t - 3 * c * c + 8 * ep2 + 24 * t * t) * Math.Pow(d, 5) / 120) / cos;
            return new LongAndLat { longitude = projection.CenterL + longitude * 180 / Math.PI, latitude = latitude * 180 / Math.PI };
        }
    }
}
