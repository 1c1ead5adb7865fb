/*
 * Checks the geometry types of GeoAddressStore.MongoDbObjects on small shapes whose answers can be
 * worked out by hand. The shapes are a 10 by 10 square with a 2 by 2 hole plus a separate unit
 * square, closed and open rings, and envelopes that touch, nest, miss or cross. It also checks
 * one-degree great-circle distances and a multipolygon's round trip through a BSON GeoJSON
 * document.
 */
using GeoAddressStore.MongoDbObjects;
using MongoDB.Bson;
using System.Collections.Generic;
using Xunit;

namespace GeoAddressStore.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// Square 0–10 with hole 4–6, and a second polygon at 20–21 well apart from it, so a point
        /// can fall in the square, in the second polygon, in the hole or nowhere.
        /// </summary>
        private static GeoMultiPolygon SquareWithHole()
        {
            var square = new GeoPolygon(0, 0, 10, 10);
            square.Holes.Add(new GeoPolygon(4, 4, 6, 6).ExteriorGeoCoordinates);
            return new GeoMultiPolygon(new List<GeoPolygon> { square, new GeoPolygon(20, 20, 21, 21) });
        }

        [Fact]
        public void MultiPolygonContainsPointsInItsPolygonsButNotInHoles()
        {
            GeoMultiPolygon multiPolygon = SquareWithHole();

            Assert.True(multiPolygon.IsValid);
            Assert.True(multiPolygon.Contains(new GeoCoordinate(2, 2)));
            Assert.True(multiPolygon.Contains(new GeoCoordinate(20.5, 20.5)));
            // (5, 5) lies inside the outer square but within the hole, so it is outside the shape.
            Assert.False(multiPolygon.Contains(new GeoCoordinate(5, 5)));
            // InteriorCoordinate has to land on the shape itself, not in the hole or in the gap
            // between the polygons.
            Assert.True(multiPolygon.Contains(multiPolygon.InteriorCoordinate));
            // The bounds span both polygons: the lowest value, 0, comes from the square and the
            // highest, 21, from the small polygon.
            Assert.Equal(0, multiPolygon.LatitudeMin);
            Assert.Equal(21, multiPolygon.LongitudeMax);
        }

        [Fact]
        public void DistancesAreGreatCircleKilometres()
        {
            // One degree of great circle, along the equator or a meridian alike, is 2π·R/360;
            // 111.32 km fits a radius of about 6378 km, compared to two decimals.
            Assert.Equal(111.32, GeographyMath.StraightDistanceKm(0, 0, 1, 0), 2);
            Assert.Equal(111.32, new GeoCoordinate(0, 0).DistanceToKm(new GeoCoordinate(0, 1)), 2);
            // One coordinate of the point, 0.5, lies within the polygon's 0–1 and the other is one
            // degree past its edge at 1, so the distance is measured to the nearest edge.
            Assert.Equal(111.32, new GeoPolygon(0, 0, 1, 1).DistanceToKm(new GeoCoordinate(0.5, 2)), 2);
            // A point inside the polygon gives 0, not its distance to the boundary.
            Assert.Equal(0, SquareWithHole().DistanceToKm(new GeoCoordinate(1, 1)));
        }

        [Fact]
        public void RingsAreValidOnlyWhenClosedWithValidCoordinates()
        {
            var open = new GeoCoordinates(new List<GeoCoordinate> { new GeoCoordinate(0, 0), new GeoCoordinate(1, 0), new GeoCoordinate(1, 1) });
            Assert.False(open.IsValid);
            open.Add(new GeoCoordinate(0, 0));
            Assert.True(open.IsValid);
            // This ring is closed but has only three positions, and it is still invalid; the ring
            // above needed a fourth position to become valid.
            Assert.False(new GeoCoordinates(new List<GeoCoordinate> { new GeoCoordinate(0, 0), new GeoCoordinate(1, 0), new GeoCoordinate(0, 0) }).IsValid);
            // Built from corners the ring is closed, so here the 95 corner value alone makes the
            // polygon invalid.
            Assert.False(new GeoPolygon(0, 0, 95, 1).IsValid);
            // An empty multipolygon counts as invalid.
            Assert.False(new GeoMultiPolygon().IsValid);
        }

        [Fact]
        public void EnvelopesOverlapMergeAndContain()
        {
            var envelope = new GeoEnvelope(0, 10, 0, 10);

            // A coordinate on the envelope's edge counts as contained, so the bounds are
            // inclusive.
            Assert.True(envelope.ContainsCoordinate(new GeoCoordinate(10, 0)));
            Assert.True(envelope.OverlapsRegion(new GeoEnvelope(2, 3, 2, 3)));
            // An envelope lying wholly inside another overlaps it, whichever of the two is asked.
            Assert.True(new GeoEnvelope(2, 3, 2, 3).OverlapsRegion(envelope));
            // Latitude 11–12 starts above the first envelope's maximum of 10, so the two are
            // disjoint.
            Assert.False(envelope.OverlapsRegion(new GeoEnvelope(11, 12, 0, 10)));
            // A cross: neither envelope has a corner inside the other, yet they share the square
            // 4–6 by 4–6.
            Assert.True(new GeoEnvelope(4, 6, 0, 10).OverlapsRegion(new GeoEnvelope(0, 10, 4, 6)));
            GeoEnvelope merged = envelope.MergeWithEnvelope(new GeoEnvelope(5, 20, -5, 3));
            // Merging takes the outer bound on each side: latitude min(0, 5) = 0 and max(10, 20) =
            // 20, longitude min(0, −5) = −5 and max(10, 3) = 10.
            Assert.Equal(new[] { 0.0, 20, -5, 10 }, new[] { merged.MinLatitude, merged.MaxLatitude, merged.MinLongitude, merged.MaxLongitude });
        }

        [Fact]
        public void GeoJsonHelperTakesAMultiPolygonToBsonAndBack()
        {
            BsonDocument document = SquareWithHole().AsCustomBsonDocument();
            Assert.Equal("MultiPolygon", document["type"].AsString);

            GeoMultiPolygon back = GeoJsonHelper.GeoMultiPolygonFromBsonDocument(document);

            Assert.Equal(2, back.Polygons.Count);
            Assert.Single(back.Polygons[0].Holes);
            // The rebuilt exterior ring still has (0, 10) as its second position, so the ring's
            // order survives the trip through BSON.
            Assert.Equal(new GeoCoordinate(0, 10), back.Polygons[0].ExteriorGeoCoordinates[1]);
            Assert.False(back.Contains(new GeoCoordinate(5, 5)));
            // A Point document yields null rather than a multipolygon or an exception.
            Assert.Null(GeoJsonHelper.GeoMultiPolygonFromBsonDocument(new GeoCoordinate(1, 2).AsCustomBsonDocument()));
        }
    }
}
