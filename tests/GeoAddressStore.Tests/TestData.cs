using ICSharpCode.SharpZipLib.Zip;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GeoAddressStore.Tests
{
    /// <summary>
    /// Writes the tests' data: three square parcels side by side along latitude 30.27, an
    /// address point inside the first and one east of them all, a zip code table, and the
    /// encrypted archive that holds them.
    /// </summary>
    internal static class TestData
    {
        public const string Password = "s3cret";
        public const string LicenseEntry = "LICENSE.txt";
        public const string LicenseText = "Sample data licence: for tests only.";

        public const string ZipcodeCsv = "zip,city,state\n78701,AUSTIN,TX\n78702,AUSTIN,TX\n,NOWHERE,TX\n";
        public const string AddressCsv = "id,source,lng,lat,number,street,unit,city,state,postcode\n"
            + "1,test,-97.7396,30.2704,100,Main St,,Austin,TX,78701\n"
            + "2,test,-97.7300,30.2705,200,Elm St,,,,78701\n"
            + "3,test,not-a-number,30.27,1,Bad Row,,,,\n";

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "GeoAddressStoreTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A square parcel of 0.001 degrees whose south-west corner is at (west, 30.27).
        /// </summary>
        public static Feature Parcel(double west, string parcelId, string number, string street, string streetType, string situsZip, string zipCode)
        {
            Coordinate[] ring =
            {
                new Coordinate(west, 30.27), new Coordinate(west, 30.271), new Coordinate(west + 0.001, 30.271),
                new Coordinate(west + 0.001, 30.27), new Coordinate(west, 30.27)
            };
            var attributes = new AttributesTable
            {
                { "PARCEL_ID", parcelId }, { "ADDR_NUMBE", number }, { "ADDR_STREE", street }, { "ADDR_ST_01", streetType },
                { "ADDR_ST_02", " " }, { "ADDR_ST_03", " " }, { "SITUS_ZIP", situsZip }, { "ZIP_CODE", zipCode }
            };
            return new Feature(new Polygon(new LinearRing(ring)), attributes);
        }

        /// <summary>
        /// P1 (100 MAIN ST, both zips 78701), P2 (102 MAIN ST, zips that disagree) and P3
        /// (7 OAK AVE, only ZIP_CODE 78703); returns the .shp path.
        /// </summary>
        public static string WriteParcelShapefile(string folder)
        {
            string shapeFilePath = Path.Combine(folder, "parcels.shp");
            Shapefile.WriteAllFeatures(new List<Feature>
            {
                Parcel(-97.740, "P1", "100", "MAIN", "ST", "78701", "78701"),
                Parcel(-97.739, "P2", "102", "MAIN", "ST", "78701", "78702"),
                Parcel(-97.738, "P3", "7", "OAK", "AVE", " ", "78703"),
            }, shapeFilePath);
            return shapeFilePath;
        }

        /// <summary>
        /// The archive: the licence, the zip code and address tables, and the parcel shapefile
        /// in a folder beside a file that is no shapefile part; every entry encrypted with
        /// password, or the licence left plain when encryptLicense is false.
        /// </summary>
        public static string WriteArchive(string folder, string password = Password, bool encryptLicense = true)
        {
            string shapeFolder = NewFolder();
            WriteParcelShapefile(shapeFolder);
            var entries = new List<KeyValuePair<string, byte[]>>
            {
                new KeyValuePair<string, byte[]>(LicenseEntry, Encoding.UTF8.GetBytes(LicenseText)),
                new KeyValuePair<string, byte[]>("Zipcodes.csv", Encoding.UTF8.GetBytes(ZipcodeCsv)),
                new KeyValuePair<string, byte[]>("addresses.csv", Encoding.UTF8.GetBytes(AddressCsv)),
                new KeyValuePair<string, byte[]>("gis/readme.txt", Encoding.UTF8.GetBytes("not a part")),
            };
            foreach (string part in new[] { ".shp", ".shx", ".dbf" })
            {
                entries.Add(new KeyValuePair<string, byte[]>("gis/parcels" + part, File.ReadAllBytes(Path.Combine(shapeFolder, "parcels" + part))));
            }

            string archivePath = Path.Combine(folder, "sample.zip");
            using (var zipOutputStream = new ZipOutputStream(File.Create(archivePath)))
            {
                foreach (var entry in entries)
                {
                    zipOutputStream.Password = (entry.Key == LicenseEntry && !encryptLicense) ? null : password;
                    zipOutputStream.PutNextEntry(new ZipEntry(entry.Key));
                    zipOutputStream.Write(entry.Value, 0, entry.Value.Length);
                    zipOutputStream.CloseEntry();
                }
            }
            return archivePath;
        }
    }
}
