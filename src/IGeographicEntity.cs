/*
 * Two contracts: a validity flag for any geographic entity, and, extending it, a spatial entity's
 * longitude and latitude bounds, center values and two reference coordinates.
 */
using NetTopologySuite.Geometries;

namespace GeoAddressStore
{
    public interface IGeographicEntity
    {
        bool IsValid { get; }
    }

    public interface IGeographicSpatialEntity : IGeographicEntity
    {
        double LongitudeMax { get; }
        double LongitudeMin { get; }
        double LatitudeMax { get; }
        double LatitudeMin { get; }

        double LongitudeCenter { get; }
        double LatitudeCenter { get; }

        GeoCoordinate Centroid { get; }
        GeoCoordinate InteriorCoordinate { get; }

    }
}
