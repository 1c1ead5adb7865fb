using MongoStandIn;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GeoAddressStore.Tests
{
    /// <summary>
    /// The MongoDB stand-in on a free port, and a store set up as a caller sets it up: the
    /// test archive imported with its licence accepted, then every asset reloaded.
    /// </summary>
    public class StandInStore : IDisposable
    {
        public const string Host = "127.0.0.1";
        public const string DatabaseName = "store";

        private readonly StandInServer _server;

        public int Port { get { return _server.Port; } }
        public string AppData { get; }
        public MongoDbSetupEngine SetupEngine { get; }
        public GeoSpatialAddresses Store { get; }
        public List<StatusUpdateEventArgs> ReloadProgress { get; } = new List<StatusUpdateEventArgs>();

        public StandInStore()
        {
            // Port 0 lets the server take a free port, which is then read back through Port.
            _server = new StandInServer(0);
            _server.Start();

            AppData = TestData.NewFolder();
            SetupEngine = NewSetupEngine(AppData, DatabaseName, true);
            SetupEngine.ImportFromFile(TestData.WriteArchive(TestData.NewFolder()), TestData.Password, TestData.LicenseEntry);
            // The handler is subscribed after the import, so ReloadProgress holds the reload's
            // events and none from importing.
            SetupEngine.StatusUpdate += (s, e) => ReloadProgress.Add(e);
            SetupEngine.ReloadAllAddressAssets(TestData.Password);
            Store = new GeoSpatialAddresses(Host, Port, DatabaseName);
        }

        /// <summary>
        /// accept null leaves OnAcceptLicenses unanswered.
        /// </summary>
        public MongoDbSetupEngine NewSetupEngine(string appData, string databaseName, bool? accept)
        {
            var setupEngine = new MongoDbSetupEngine(Host, Port, databaseName, appData);
            if (accept.HasValue)
            {
                // The handler sets LicenseAccepted to the captured value each time the engine
                // asks.
                setupEngine.OnAcceptLicenses += (s, e) => e.LicenseAccepted = accept.Value;
            }
            return setupEngine;
        }

        public static string ArchiveFolder(string appData)
        {
            return Path.Combine(appData, "MongoDbAssetsSource", "AddressArchives");
        }

        /// <summary>
        /// A port where nothing listens.
        /// </summary>
        public static int UnusedPort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            // Binding to port 0 makes the OS pick a free port, which is read here before the
            // listener stops.
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one StandInStore for all classes marked with this name and disposes it after
    /// the last of them runs.
    /// </summary>
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInStore>
    {
    }
}
