using GeoAddressStore.Addresses;
using GeoAddressStore.Archive;
using GeoAddressStore.MongoDbObjects;
using GeoAddressStore.Parcels;
using GeoAddressStore.Zipcodes;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GeoAddressStore.Tests
{
    [Collection("stand-in")]
    public class QueryTests
    {
        private readonly GeoSpatialAddresses _store;
        private readonly StandInStore _standIn;

        public QueryTests(StandInStore standIn)
        {
            _standIn = standIn;
            _store = standIn.Store;
        }

        [Fact]
        public void GeocodeFindsTheAddressPointAndTheParcel()
        {
            // The "N", the trailing period and the full state name "Texas" still match 100 Main St
            // in 78701. One hit is the address point at -97.7396, and the other lies inside parcel
            // P1, which spans -97.740 to -97.739.
            List<AddressLocation> results = _store.Geocode("100 N Main St.", "Austin", "Texas", "78701", 5);

            Assert.Equal(2, results.Count);
            Assert.All(results, r => Assert.Equal("100 Main St, Austin, TX 78701", r.FullAddressQuick));
            Assert.Contains(results, r => r.Longitude == -97.7396 && r.Latitude == 30.2704);
            Assert.Contains(results, r => r.Longitude > -97.740 && r.Longitude < -97.739 && r.Longitude != -97.7396);
            // Without a street number nothing matches, even though the street exists.
            Assert.Empty(_store.Geocode("Main St", "Austin", "TX", "78701", 5));
        }

        [Fact]
        public void GeocodeSkipsParcelsWithoutGeometryOrAReadableAddress()
        {
            // This test uses a database named "unreadable", so its odd parcels stay out of the
            // shared data; the collections are dropped and indexed before anything is loaded.
            var store = new GeoSpatialAddresses(StandInStore.Host, _standIn.Port, "unreadable");
            store.AddressLookup.DropReAddCollection();
            store.AddressLookup.CreateGeoSpatialndex();
            store.AddressLookup.CreateTextIndex();
            store.ParcelLookup.DropReAddCollection();
            store.ParcelLookup.CreateGeoSpatialndex();
            store.ParcelLookup.CreateTextIndex();
            long count = 0;
            store.LoadAddressCsvFileFromStream(new ZipfileStreamItem() { FileName = "addresses.csv", FileStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes("id\n1,test,-97.7300,30.2705,100,Main St,,Austin,TX,78799\n")) }, ref count);
            var client = new MongoClient(new MongoClientSettings() { Server = new MongoServerAddress(StandInStore.Host, _standIn.Port) });
            // The parcels are inserted raw so they can be malformed: the first has no geometry,
            // and the third has a numeric street number and no street name.
            client.GetDatabase("unreadable").GetCollection<BsonDocument>("Parcel").InsertMany(new[]
            {
                new BsonDocument { { "StreetNumber", "100" }, { "StreetName", "Main St" }, { "PostCode", "78799" } },
                new BsonDocument { { "ParcelGeography", new GeoPolygon(30.27, -97.740, 30.271, -97.739).AsGeoMultiPolygon().AsCustomBsonDocument() }, { "StreetNumber", "100" }, { "StreetName", "Main St" }, { "PostCode", "78799" } },
                new BsonDocument { { "ParcelGeography", new GeoPolygon(30.27, -97.7305, 30.271, -97.7295).AsGeoMultiPolygon().AsCustomBsonDocument() }, { "StreetNumber", 100 } },
            });

            // Single fails if any extra hit comes back, and the range pins the one hit to the
            // second parcel's span.
            AddressLocation result = Assert.Single(store.Geocode("100 Main St", "Austin", "TX", "78799", 5));

            Assert.InRange(result.Longitude, -97.740, -97.739);
        }

        [Fact]
        public void ReverseGeocodePrefersTheParcelThenTheNearestPoint()
        {
            // (30.2702, -97.7398) lies inside P1 and near address point 1, while (30.2702,
            // -97.7375) lies inside P3, which has no point. (30.2706, -97.7302) lies outside every
            // parcel but about 0.0002 degrees from address point 2.
            AddressLocation pointInParcel = _store.ReverseGeocode(30.2702, -97.7398);
            AddressLocation parcelOnly = _store.ReverseGeocode(30.2702, -97.7375);
            AddressLocation nearPoint = _store.ReverseGeocode(30.2706, -97.7302);

            Assert.Equal("100 Main St, Austin, TX 78701", pointInParcel.FullAddressQuick);
            Assert.Equal(-97.7396, pointInParcel.Longitude);
            Assert.Equal(new[] { "7", "Oak Ave", "78703" }, new[] { parcelOnly.StreetNumber, parcelOnly.StreetName, parcelOnly.PostCode });
            Assert.Equal("200 Elm St, Austin, TX 78701", nearPoint.FullAddressQuick);
            Assert.Null(_store.ReverseGeocode(40.0, -100.0));
        }

        [Fact]
        public void RegionsGiveWhatLiesInTheirBox()
        {
            // The wide box holds all three parcels but only two addresses, because the third CSV
            // row has an unreadable longitude.
            Assert.Equal(3, _store.GetParcelsInRegion(30.26, -97.75, 30.28, -97.72, 10).Count);
            Assert.Equal(2, _store.GetAddressesInRegion(30.26, -97.75, 30.28, -97.72, 10).Count);
            // This tiny box lies wholly inside P1, so only P1 comes back.
            Assert.Equal(new[] { "P1" }, _store.GetParcelsInRegion(30.2701, -97.7399, 30.2702, -97.7398, 10).Select(p => p.Parcel_Id));
            Assert.Empty(_store.GetParcelsInRegion(31, -98, 31.1, -97.9, 10));
            Assert.Empty(_store.GetAddressesInRegion(31, -98, 31.1, -97.9, 10));
        }

        [Fact]
        public void OnlyWellFormedGeometryIsValid()
        {
            var parcels = (ParcelLookupEngine)_store.ParcelLookup;

            // A rectangle built by GeoPolygon passes. The parsed ring visits its corners
            // crosswise, so its edges cross and it fails.
            Assert.True(parcels.IndexGeometryIsValid(new GeoPolygon(30.27, -97.74, 30.271, -97.739).AsGeoMultiPolygon().AsCustomBsonDocument()));
            Assert.False(parcels.IndexGeometryIsValid(MongoDB.Bson.BsonDocument.Parse("{ type: 'Polygon', coordinates: [[[0, 0], [1, 1], [1, 0], [0, 1], [0, 0]]] }")));
        }

        [Fact]
        public void LookupsLoadStraightFromFiles()
        {
            string folder = TestData.NewFolder();
            string zipcodeCsv = System.IO.Path.Combine(folder, "zipcodes.csv");
            System.IO.File.WriteAllText(zipcodeCsv, TestData.ZipcodeCsv);
            var store = new GeoSpatialAddresses(StandInStore.Host, _standIn.Port, "files");
            store.ZipcodeLookup.DropReAddCollection();
            store.ParcelLookup.DropReAddCollection();

            // These loads come straight from files, not from an archive. The zip CSV's third row
            // has no zip, so only 78701 and 78702 can come back for the lower-case "austin" and
            // "tx".
            store.ZipcodeLookup.LoadZipcodesFromZipcodeProvider(new ZipcodeCsvFileBsonConverter(zipcodeCsv));
            store.ParcelLookup.LoadParcelsFromParcelProvider(new ShapeFileBsonConverter(TestData.WriteParcelShapefile(folder), new ShapeFeatureDataReader()));

            Assert.Equal(new[] { "78701", "78702" }, store.ZipcodeLookup.zipCodesForCityState("austin", "tx", 10));
            Assert.Equal(3, store.ParcelLookup.DocumentCount);
        }
    }
}
