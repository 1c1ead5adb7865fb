/*
 * Exercises MongoDbSetupEngine: importing an encrypted address archive once its licence is
 * accepted, reading the licence, reloading every collection, clearing, relaying and logging
 * errors, and probing a server. Import places the archive and its licence in the app-data archive
 * folder. Reload then fills the zip code, address and parcel collections and marks the archive as
 * in MongoDB. Tests that change state make their own engine with a fresh app-data folder and
 * database name, because the shared fixture's import and reload are checked as they were left.
 */
using GeoAddressStore.Archive;
using GeoAddressStore.MongoDbObjects;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace GeoAddressStore.Tests
{
    [Collection("stand-in")]
    public class SetupEngineTests
    {
        private readonly StandInStore _standIn;

        public SetupEngineTests(StandInStore standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public void AnAcceptedArchiveLandsWithItsLicence()
        {
            string folder = StandInStore.ArchiveFolder(_standIn.AppData);

            // The fixture's import left exactly two files: the licence file next to sample.zip.
            // Sorting the names makes the comparison independent of directory order.
            Assert.Equal(new[] { TestData.LicenseEntry, "sample.zip" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Theory]
        [InlineData(false, TestData.Password)]
        [InlineData(null, TestData.Password)]
        [InlineData(true, "wrong")]
        public void ADeclinedUnansweredOrLockedArchiveDoesNotLand(bool? accept, string password)
        {
            string appData = TestData.NewFolder();
            MongoDbSetupEngine setupEngine = _standIn.NewSetupEngine(appData, "declined", accept);

            setupEngine.ImportFromFile(TestData.WriteArchive(TestData.NewFolder()), password, TestData.LicenseEntry);

            Assert.Empty(Directory.GetFiles(StandInStore.ArchiveFolder(appData)));
            Assert.Empty(setupEngine.ImportedZipFiles);
        }

        [Fact]
        public void TheLicenceTextIsReadOnlyWithThePassword()
        {
            Assert.Equal(TestData.LicenseText, _standIn.SetupEngine.GetThirdPartyLicenseAgreementText("sample.zip", TestData.Password, TestData.LicenseEntry));
            // A wrong password gives this fixed message instead of an exception.
            Assert.Equal("Unable to extract license information.", _standIn.SetupEngine.GetThirdPartyLicenseAgreementText("sample.zip", "wrong", TestData.LicenseEntry));
        }

        [Fact]
        public void AReloadLoadsEveryCollectionAndRecordsTheArchive()
        {
            SetupFileItem imported = Assert.Single(_standIn.SetupEngine.ImportedZipFiles);

            Assert.Equal("sample.zip", imported.FileName);
            Assert.True(imported.IsInMongoDb);
            // The counts follow TestData. The zip row with no zip and the address row with a
            // non-numeric longitude are dropped, leaving 2 and 2, and all three parcels load.
            Assert.Equal(2, _standIn.Store.ZipcodeLookup.DocumentCount);
            Assert.Equal(2, _standIn.Store.AddressLookup.DocumentCount);
            Assert.Equal(3, _standIn.Store.ParcelLookup.DocumentCount);
            Assert.DoesNotContain(_standIn.ReloadProgress, e => e.HasError);
            Assert.Contains(_standIn.ReloadProgress, e => e.Message.StartsWith("Loading Zipcode Records"));
            Assert.Contains(_standIn.ReloadProgress, e => e.Message.StartsWith("Loading Address Records"));
            Assert.Contains(_standIn.ReloadProgress, e => e.Message.StartsWith("Loading Address Parcels"));

            // This archive is imported with the right password but reloaded with a wrong one. The
            // handler is attached after the import, so it sees only reload events, and it keeps
            // the last error.
            MongoDbSetupEngine locked = _standIn.NewSetupEngine(TestData.NewFolder(), "locked", true);
            locked.ImportFromFile(TestData.WriteArchive(TestData.NewFolder()), TestData.Password, TestData.LicenseEntry);
            StatusUpdateEventArgs error = null;
            locked.StatusUpdate += (s, e) => error = e.HasError ? e : error;
            locked.ReloadAllAddressAssets("wrong");
            Assert.NotNull(error);
            // A failed reload leaves the archive recorded but not marked as in MongoDB.
            Assert.False(Assert.Single(locked.ImportedZipFiles).IsInMongoDb);
        }

        [Fact]
        public void AnEngineErrorIsRelayedAndLogged()
        {
            string databaseName = "errors";
            var store = new GeoSpatialAddresses(StandInStore.Host, _standIn.Port, databaseName);
            // Metadata and addresses are loaded, but no text index is created here; the error that
            // follows names that index.
            store.InitializeMetaData();
            long count = 0;
            store.LoadAddressCsvFileFromStream(new ZipfileStreamItem() { FileName = "addresses.csv", FileStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(TestData.AddressCsv)) }, ref count);
            StatusUpdateEventArgs error = null;
            store.StatusUpdate += (s, e) => error = e.HasError ? e : error;

            // Geocode reports the failure through StatusUpdate and returns an empty list instead
            // of throwing.
            Assert.Empty(store.Geocode("100 Main St", "Austin", "TX", "78701", 5));

            Assert.Equal(2, count);
            Assert.Contains("text index required", error.Message);
            var client = new MongoClient(new MongoClientSettings() { Server = new MongoServerAddress(StandInStore.Host, _standIn.Port) });
            var errorLog = client.GetDatabase(databaseName).GetCollection<BsonDocument>("SetupErrorLog");
            // The relayed message is also stored as the only document in SetupErrorLog.
            Assert.Equal(error.Message, errorLog.Find(new BsonDocument()).Single()["Message"].AsString);

            try
            {
                try
                {
                    throw new Exception("inner");
                }
                catch (Exception inner)
                {
                    throw new InvalidOperationException("outer", inner);
                }
            }
            catch (Exception thrown)
            {
                // A nested exception is logged directly, and the stored document keeps the inner
                // exception's message beside the outer one.
                new MongoSetupErrorLog(client, client.GetDatabase(databaseName)).RecordSetupError(thrown);
            }
            Assert.Equal("inner", errorLog.Find(new BsonDocument("Message", "outer")).Single()["InnerException_Message"].AsString);
        }

        [Fact]
        public void ClearingRemovesTheArchiveFiles()
        {
            string appData = TestData.NewFolder();
            MongoDbSetupEngine setupEngine = _standIn.NewSetupEngine(appData, "cleared", true);
            setupEngine.ImportFromFile(TestData.WriteArchive(TestData.NewFolder()), TestData.Password, TestData.LicenseEntry);
            Assert.NotEmpty(Directory.GetFiles(StandInStore.ArchiveFolder(appData)));

            // ClearAllAssets empties the archive folder that the import filled.
            setupEngine.ClearAllAssets();

            Assert.Empty(Directory.GetFiles(StandInStore.ArchiveFolder(appData)));
        }

        [Fact]
        public void TheServerChecksAnswerForTheStandInAndNotForADeadPort()
        {
            int deadPort = StandInStore.UnusedPort();
            // Two fresh servers take ports of their own. One stays empty, and the other gets
            // database "fresh" through a single insert.
            using (var fresh = new MongoStandIn.StandInServer(0))
            using (var freshWithDatabase = new MongoStandIn.StandInServer(0))
            {
                fresh.Start();
                freshWithDatabase.Start();
                new MongoClient(new MongoClientSettings() { Server = new MongoServerAddress(StandInStore.Host, freshWithDatabase.Port) })
                    .GetDatabase("fresh").GetCollection<BsonDocument>("items").InsertOne(new BsonDocument("a", 1));

                // An empty server still counts as installed.
                Assert.True(MongoDbSetupEngine.IsMongoDbInstalled(StandInStore.Host, fresh.Port));
                Assert.True(MongoDbSetupEngine.DoesMongoDbDatabaseExist(StandInStore.Host, freshWithDatabase.Port, "fresh"));
            }

            Assert.True(MongoDbSetupEngine.IsMongoDbInstalled(StandInStore.Host, _standIn.Port));
            Assert.True(MongoDbSetupEngine.CheckIsMongoLiveWithPing(StandInStore.Host, _standIn.Port, StandInStore.DatabaseName, 5000));
            Assert.True(MongoDbSetupEngine.DoesMongoDbDatabaseExist(StandInStore.Host, _standIn.Port, StandInStore.DatabaseName));
            // A database that was never written does not exist. The dead port fails every check,
            // including the ping with the shorter timeout of 500.
            Assert.False(MongoDbSetupEngine.DoesMongoDbDatabaseExist(StandInStore.Host, _standIn.Port, "absent"));
            Assert.False(MongoDbSetupEngine.IsMongoDbInstalled(StandInStore.Host, deadPort));
            Assert.False(MongoDbSetupEngine.CheckIsMongoLiveWithPing(StandInStore.Host, deadPort, StandInStore.DatabaseName, 500));
            Assert.False(MongoDbSetupEngine.DoesMongoDbDatabaseExist(StandInStore.Host, deadPort, StandInStore.DatabaseName));
        }
    }
}
