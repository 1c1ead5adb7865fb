using System;

namespace GeoAddressStore
{
    /// <summary>
    /// Earth mathematical constants definition.
    /// </summary>
    public class GeographyMath
    {
        /// <summary>
        /// Equatorial Earth Radius (WGS1984)
        /// </summary>
        public const double EarthRadiusKm = 6378.137;

        /// <summary>
        /// Great-circle distance using earth as a sphere.
        /// </summary>
        /// <param name="p1Lat"></param>
        /// <param name="p1Lng"></param>
        /// <param name="p2Lat"></param>
        /// <param name="p2Lng"></param>
        /// <returns></returns>
        public static double StraightDistanceKm(double p1Lat, double p1Lng, double p2Lat, double p2Lng)
        {
            // The factor is pi/180, which converts degrees to radians.
            double lat1 = p1Lat * 0.017453292519943295;                          // convert decimal degrees to radians
            double lon1 = p1Lng * 0.017453292519943295;
            double lat2 = p2Lat * 0.017453292519943295;
            double lon2 = p2Lng * 0.017453292519943295;

            double deltaLongitude = lon2 - lon1;                                        // find the deltas
            double deltaLatitude = lat2 - lat1;

            // Haversine formula: a is the squared half-chord between the points. Atan2 keeps c
            // stable for very close and nearly opposite points.
            double a = Math.Pow(Math.Sin(deltaLatitude / 2), 2.0) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(deltaLongitude / 2), 2.0);
            double c = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));              // great circle distance in radians

            // This uses the equatorial radius on a sphere, so results run slightly high away from
            // the equator. Example: one degree of latitude gives about 111.32 km.
            double distance = GeographyMath.EarthRadiusKm * c;

            return distance;
        }
    }   
}
