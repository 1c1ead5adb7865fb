/*
 * Converts between the program's own geometry types (GeoMultiPolygon, GeoPolygon, GeoCoordinates,
 * GeoCoordinate) and the MongoDB driver's GeoJSON object model and BsonDocument. Reading goes
 * BsonDocument → GeoJsonMultiPolygon → each polygon → exterior ring plus hole rings → positions,
 * with each position becoming a GeoCoordinate built longitude first. Writing mirrors that path
 * through chained extension methods whose sequences are lazy iterators, so rings and polygons are
 * produced only when the driver's constructors enumerate them. The class holds no state.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MongoDB.Bson;
using MongoDB.Driver.GeoJsonObjectModel;

namespace GeoAddressStore.MongoDbObjects
{
    public static class GeoJsonHelper
    {
        public static GeoMultiPolygon GeoMultiPolygonFromBsonDocument(BsonDocument bsonDocument)
        {
            // Any exception thrown while deserializing or converting is swallowed, so a malformed
            // or non-multipolygon document yields null rather than an error; callers must check
            // for null.
            GeoMultiPolygon ReturnValue = null;
            try
            {
                var geoJsonMultiPolygon = MongoDB.Bson.Serialization.BsonSerializer.Deserialize<GeoJsonMultiPolygon<GeoJson2DGeographicCoordinates>>(bsonDocument);

                var multiPolygonCoordinates = geoJsonMultiPolygon.Coordinates;

                ReturnValue = GeoMultiPolygonFromGeoJsonMultiPolygonCoordinates(multiPolygonCoordinates);
            }
            catch
            {

            }
            return ReturnValue;
        }

        /// <summary>
        /// Polygons are appended in source order, and an empty coordinate list yields a
        /// GeoMultiPolygon with no polygons.
        /// </summary>
        public static GeoMultiPolygon GeoMultiPolygonFromGeoJsonMultiPolygonCoordinates(GeoJsonMultiPolygonCoordinates<GeoJson2DGeographicCoordinates> multiPolygonCoordinates)
        {
            GeoMultiPolygon ReturnValue = new GeoMultiPolygon();
            foreach (var polygonCoordinates in multiPolygonCoordinates.Polygons)
            {
                GeoPolygon geoPolygon = GeoPolygonFromGeoJsonPolygonCoordinates(polygonCoordinates);
                ReturnValue.Polygons.Add(geoPolygon);
            }
            return ReturnValue;
        }

        public static GeoPolygon GeoPolygonFromGeoJsonPolygonCoordinates(GeoJsonPolygonCoordinates<GeoJson2DGeographicCoordinates> polygonCoordinates)
        {
            GeoCoordinates exteriorCoordinates = GeoCoordinatesFromRingCoordinates(polygonCoordinates.Exterior);
            // The conversion always returns a list, so a polygon always gets a non-null hole list.
            List<GeoCoordinates> holes = GeoCoordinatesListFromRingCoordinatesList(polygonCoordinates.Holes);
            return new GeoPolygon(exteriorCoordinates, holes);
        }

        public static List<GeoCoordinates> GeoCoordinatesListFromRingCoordinatesList(ReadOnlyCollection<GeoJsonLinearRingCoordinates<GeoJson2DGeographicCoordinates>> ringCoordinatesList)
        {
            List<GeoCoordinates> ReturnValue = new List<GeoCoordinates>();

            foreach (var ringCoordinates in ringCoordinatesList)
            {
                ReturnValue.Add(GeoCoordinatesFromRingCoordinates(ringCoordinates));
            }

            return ReturnValue;
        }
        /// <summary>
        /// Every position of the ring is copied in order, including the closing position that
        /// repeats the first, and longitude is passed before latitude.
        /// </summary>
        public static GeoCoordinates GeoCoordinatesFromRingCoordinates(GeoJsonLinearRingCoordinates<GeoJson2DGeographicCoordinates> ringCoordinates)
        {
            GeoCoordinates ReturnValue = new GeoCoordinates();
            foreach (var position in ringCoordinates.Positions)
            {
                ReturnValue.Add(new GeoCoordinate(position.Longitude, position.Latitude));
            }
            return ReturnValue;
        }

        /// <summary>
        /// Lazy iterator: nothing is read from geoCoordinates until the result is enumerated, so
        /// changes to the list before then are still picked up.
        /// </summary>
        public static IEnumerable<GeoJson2DGeographicCoordinates> AsGeoJson2DGeographicCoordinates(this GeoCoordinates geoCoordinates)
        {
            foreach (var geoCoordinate in geoCoordinates)
            {
                yield return new GeoJson2DGeographicCoordinates(geoCoordinate.Longitude, geoCoordinate.Latitude);
            }
        }
        /// <summary>
        /// The ring constructor enumerates the lazy sequence, so the conversion to driver
        /// coordinates happens here.
        /// </summary>
        public static GeoJsonLinearRingCoordinates<GeoJson2DGeographicCoordinates> AsGeoJsonLinearRingCoordinates(this GeoCoordinates geoCoordinates)
        {
            var geoJsonCoordinates = geoCoordinates.AsGeoJson2DGeographicCoordinates();
            return new GeoJsonLinearRingCoordinates<GeoJson2DGeographicCoordinates>(geoJsonCoordinates);
        }
        /// <summary>
        /// Each GeoCoordinates list becomes one ring, yielded lazily in list order, which keeps
        /// holes in the same order they were stored.
        /// </summary>
        public static IEnumerable<GeoJsonLinearRingCoordinates<GeoJson2DGeographicCoordinates>> AsGeoJsonLinearRingCoordinatesIEnumerable(this List<GeoCoordinates> geoCoordinatesList)
        {
            foreach (var geoCoordinates in geoCoordinatesList)
            {
                // Create the geoJson data
                var geoJsonCoordinates = geoCoordinates.AsGeoJson2DGeographicCoordinates();
                var linearRing = new GeoJsonLinearRingCoordinates<GeoJson2DGeographicCoordinates>(geoJsonCoordinates);
                yield return linearRing;
            }
        }

        public static GeoJsonPolygonCoordinates<GeoJson2DGeographicCoordinates> AsGeoJsonPolygonCoordinates(this GeoPolygon geoPolygon)
        {
            // Create the geoJson data
            var exterior = geoPolygon.ExteriorGeoCoordinates.AsGeoJsonLinearRingCoordinates();
            GeoJsonPolygonCoordinates<GeoJson2DGeographicCoordinates> ReturnValue;

            // Create the geoJson data
            if (geoPolygon.Holes != null && geoPolygon.Holes.Count > 0)
            {
                var holesIEnumerable = geoPolygon.Holes.AsGeoJsonLinearRingCoordinatesIEnumerable();
                ReturnValue = new GeoJsonPolygonCoordinates<GeoJson2DGeographicCoordinates>(exterior, holesIEnumerable);
            }
            else
            {
                ReturnValue = new GeoJsonPolygonCoordinates<GeoJson2DGeographicCoordinates>(exterior);
            }

            return ReturnValue;
        }

        /// <summary>
        /// Lazy, like the ring iterators; the polygons are converted only when the multipolygon
        /// coordinates constructor consumes this sequence.
        /// </summary>
        public static IEnumerable<GeoJsonPolygonCoordinates<GeoJson2DGeographicCoordinates>> AsGeoJsonPolygonCoordinatesEnumerable(this List<GeoPolygon> geoPolygonList)
        {
            foreach (var geoPolygon in geoPolygonList)
            {
                yield return geoPolygon.AsGeoJsonPolygonCoordinates();
            }
        }

        public static GeoJsonMultiPolygon<GeoJson2DGeographicCoordinates> AsGeoJsonMultiPolygon(this GeoMultiPolygon geoMultiPolygon)
        {
            // This line only builds the deferred sequence; the constructor on the next line runs
            // the whole chain of polygon, ring and position conversions.
            var polygonCoordinatesIEnumerable = geoMultiPolygon.Polygons.AsGeoJsonPolygonCoordinatesEnumerable();
            GeoJsonMultiPolygonCoordinates<GeoJson2DGeographicCoordinates> coordinates = new GeoJsonMultiPolygonCoordinates<GeoJson2DGeographicCoordinates>(polygonCoordinatesIEnumerable);
            GeoJsonMultiPolygon<GeoJson2DGeographicCoordinates> multipolygon = new GeoJsonMultiPolygon<GeoJson2DGeographicCoordinates>(coordinates);
            return multipolygon;
        }

        public static BsonDocument AsCustomBsonDocument(this GeoMultiPolygon geoMultiPolygon)
        {
            var geoJsonMultiPolygon = geoMultiPolygon.AsGeoJsonMultiPolygon();
            if (geoJsonMultiPolygon == null)
            {
                return new BsonDocument();
            }
            else
            {
                return geoJsonMultiPolygon.ToBsonDocument();
            }
        }

        /// <summary>
        /// Builds a GeoJSON Point by hand, with longitude at index 0 and latitude at index 1 as
        /// GeoJSON requires; BsonArray.Add returns the array, which allows the chained calls.
        /// </summary>
        public static BsonDocument AsCustomBsonDocument(this GeoCoordinate geoCoordinate)
        {
            BsonDocument ReturnValue = new BsonDocument();
            ReturnValue.Add("type", "Point");
            ReturnValue.Add("coordinates", new BsonArray().Add(geoCoordinate.Longitude).Add(geoCoordinate.Latitude));
            return ReturnValue;
        }

        /// <summary>
        /// The same GeoPolygon instance is stored, not a copy, so later changes to it show through
        /// the returned multipolygon.
        /// </summary>
        public static GeoMultiPolygon AsGeoMultiPolygon(this GeoPolygon geoPolygon)
        {
            GeoMultiPolygon ReturnValue = new GeoMultiPolygon();
            ReturnValue.Polygons.Add(geoPolygon);
            return ReturnValue;
        }

    }

}
