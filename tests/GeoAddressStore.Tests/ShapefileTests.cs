/*
 * Reads the parcel shapefile from TestData (three 0.001-degree squares P1, P2 and P3) through
 * ShapeFileBsonConverter. It checks the documents produced, the choice of post code, the copying
 * of source fields, the address-field check and the bounds. Each test writes a fresh shapefile in
 * its own folder.
 */
using GeoAddressStore.Parcels;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GeoAddressStore.Tests
{
    public class ShapefileTests
    {
        [Fact]
        public void ParcelsBecomeDocumentsWithTheirAddresses()
        {
            var converter = new ShapeFileBsonConverter(TestData.WriteParcelShapefile(TestData.NewFolder()), new ShapeFeatureDataReader());
            var progress = new List<float>();
            // Progress is collected so the test can check that the last report reaches 1.
            converter.StatusUpdate += (s, e) => progress.Add(e.PercentComplete);

            List<BsonDocument> documents = converter.ParcelsAsBsonDocuments("ParcelGeography").ToList();

            Assert.Equal(3, documents.Count);
            BsonDocument first = documents[0];
            Assert.Equal("P1", first["PARCEL_ID"].AsString);
            Assert.Equal("100", first["StreetNumber"].AsString);
            // The street name joins ADDR_STREE "MAIN" and ADDR_ST_01 "ST" in title case. Longitude
            // and Latitude fall inside P1's square, -97.740 to -97.739 by 30.270 to 30.271.
            Assert.Equal("Main St", first["StreetName"].AsString);
            Assert.Equal("MultiPolygon", first["ParcelGeography"]["type"].AsString);
            Assert.InRange(first["Longitude"].AsDouble, -97.740, -97.739);
            Assert.InRange(first["Latitude"].AsDouble, 30.270, 30.271);
            Assert.Equal(1f, progress.Last());
        }

        [Fact]
        public void APostCodeIsKeptOnlyWhenTheTwoZipFieldsDoNotDisagree()
        {
            var converter = new ShapeFileBsonConverter(TestData.WriteParcelShapefile(TestData.NewFolder()), new ShapeFeatureDataReader());

            List<BsonDocument> documents = converter.ParcelsAsBsonDocuments("ParcelGeography").ToList();

            // P1 has 78701 in both fields, so it is kept. P2 has 78701 and 78702, so it is
            // dropped. P3's SITUS_ZIP is blank, so its ZIP_CODE of 78703 is kept.
            Assert.Equal("78701", documents[0]["PostCode"].AsString);
            Assert.False(documents[1].Contains("PostCode"));
            Assert.Equal("78703", documents[2]["PostCode"].AsString);
        }

        [Fact]
        public void OriginalFieldsAreCopiedWhenAsked()
        {
            var converter = new ShapeFileBsonConverter(TestData.WriteParcelShapefile(TestData.NewFolder()), new ShapeFeatureDataReader());

            BsonDocument first = converter.ParcelsAsBsonDocuments("ParcelGeography", true).First();

            // With copying on, the source PARCEL_ID lands under PARCEL_ID_original, and the other
            // source fields keep their raw values.
            Assert.Equal("P1", first["PARCEL_ID_original"].AsString);
            Assert.Equal("MAIN", first["ADDR_STREE"].AsString);
            Assert.Equal("78701", first["ZIP_CODE"].AsString);
            Assert.False(first.Contains("SITUS"));
        }

        [Fact]
        public void TheShapefileIsCheckedForAddressFieldsAndBounded()
        {
            var converter = new ShapeFileBsonConverter(TestData.WriteParcelShapefile(TestData.NewFolder()), new ShapeFeatureDataReader());

            Assert.True(converter.IsValidParcelAddressShapefile());
            GeoEnvelope bounds = converter.GetBounds();
            // Squares starting at -97.740, -97.739 and -97.738, each 0.001 wide, span -97.740 to
            // -97.737. Rounding to six places hides the floating-point error from those sums.
            Assert.Equal(new[] { 30.27, 30.271, -97.74, -97.737 }, new[] { bounds.MinLatitude, bounds.MaxLatitude, bounds.MinLongitude, bounds.MaxLongitude }.Select(v => System.Math.Round(v, 6)));
        }
    }
}
