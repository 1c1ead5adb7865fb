/*
 * Runs a command-line walk-through against the database named by DatabaseName, taking eleven
 * positional arguments. It imports the given archive through MongoDbSetupEngine and reloads its
 * address assets. It then opens GeoSpatialAddresses on the same host, port and database to geocode
 * a street address, reverse-geocode a point and count parcels and addresses in a small box around
 * that point. The licence prompt is accepted without asking, and status messages go to the
 * console. The setup engine is disposed before the store is opened, so the queries run only after
 * the import calls have returned.
 */
using GeoAddressStore;
using GeoAddressStore.Addresses;
using System;
using System.Globalization;
using System.IO;

namespace GeoAddressStore.Example
{
    /// <summary>
    /// Imports an archive into the store, reloads the store from it and asks it a few questions.
    /// Arguments: host port archive password licenceEntry street city state zip latitude longitude
    /// </summary>
    public static class Program
    {
        private const string DatabaseName = "GeoAddressStoreExample";

        public static void Main(string[] args)
        {
            // Arguments are read by position with no count check, so fewer than eleven throws
            // IndexOutOfRangeException before anything connects.
            string host = args[0];
            int port = int.Parse(args[1]);
            string archive = args[2], password = args[3], licenseEntry = args[4];
            string street = args[5], city = args[6], state = args[7], zip = args[8];
            // Invariant culture makes "." the decimal point whatever the machine's locale, so
            // "40.5" parses the same everywhere.
            double latitude = double.Parse(args[9], CultureInfo.InvariantCulture);
            double longitude = double.Parse(args[10], CultureInfo.InvariantCulture);
            string appData = Path.Combine(Path.GetTempPath(), "GeoAddressStoreExample");

            using (var setupEngine = new MongoDbSetupEngine(host, port, DatabaseName, appData))
            {
                setupEngine.OnAcceptLicenses += (sender, e) =>
                {
                    Console.WriteLine("Licence:");
                    Console.WriteLine(e.LicenseText);
                    e.LicenseAccepted = true;
                };
                setupEngine.StatusUpdate += (sender, e) =>
                    Console.WriteLine(e.HasError ? $"Error: {e.Message}" : $"{e.PercentComplete:P0} {e.Message}");

                setupEngine.ImportFromFile(archive, password, licenseEntry);
                setupEngine.ReloadAllAddressAssets(password);

                foreach (SetupFileItem item in setupEngine.ImportedZipFiles)
                {
                    Console.WriteLine($"Archive {item.FileName}: imported {item.IsInMongoDb}");
                }
            }

            using (var store = new GeoSpatialAddresses(host, port, DatabaseName))
            {
                foreach (AddressLocation result in store.Geocode(street, city, state, zip, 5))
                {
                    Console.WriteLine($"Geocode: {result.FullAddressQuick} at {result.Latitude}, {result.Longitude}");
                }

                AddressLocation reverse = store.ReverseGeocode(latitude, longitude);
                Console.WriteLine(reverse == null ? "Reverse geocode: none" : $"Reverse geocode: {reverse.FullAddressQuick}");

                // A box 0.01 degrees on each side centred on the point: latitude 40.0 and
                // longitude -75.0 give south 39.995, west -75.005, north 40.005, east -74.995.
                double south = latitude - 0.005, west = longitude - 0.005, north = latitude + 0.005, east = longitude + 0.005;
                Console.WriteLine($"Parcels in region: {store.GetParcelsInRegion(south, west, north, east, 100).Count}");
                Console.WriteLine($"Addresses in region: {store.GetAddressesInRegion(south, west, north, east, 100).Count}");
            }
        }
    }
}
