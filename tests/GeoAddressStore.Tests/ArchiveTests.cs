/*
 * Exercises AddressZipFileProcessor against archives that TestData writes into fresh folders. It
 * checks that the licence entry is encrypted and opens with the given password, and that the
 * licence comes out both as a string and as an extracted file. The three Process calls each raise
 * their own event with the matching entries. The shapefile event's streams go straight into
 * ShapeFileBsonConverter through ShapeFeatureStreamDataReader, so one test covers the whole path
 * from archive entry to parcel documents.
 */
using GeoAddressStore.Archive;
using GeoAddressStore.Parcels;
using MongoDB.Bson;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace GeoAddressStore.Tests
{
    public class ArchiveTests
    {
        [Fact]
        public void TheRightPasswordOpensTheLicence()
        {
            string folder = TestData.NewFolder();
            var processor = new AddressZipFileProcessor(TestData.WriteArchive(folder), TestData.Password);

            Assert.True(processor.IsCryptedAndCanBeDecrypted(TestData.LicenseEntry));
            Assert.Equal(TestData.LicenseText, processor.ExtractLicenseText());
            // ExtractLicenseFiles writes the entry under its own name into the given folder, where
            // the assertion below reads it back.
            processor.ExtractLicenseFiles(folder);
            Assert.Equal(TestData.LicenseText, File.ReadAllText(Path.Combine(folder, TestData.LicenseEntry)));
        }

        [Fact]
        public void AWrongPasswordAPlainLicenceOrAMissingEntryFailTheCheck()
        {
            string folder = TestData.NewFolder();
            string archive = TestData.WriteArchive(folder);

            // Four different failures, each reported as false rather than thrown: a wrong
            // password, an entry name other than the licence, a licence written unencrypted, and
            // an archive path with no file behind it.
            Assert.False(new AddressZipFileProcessor(archive, "wrong").IsCryptedAndCanBeDecrypted(TestData.LicenseEntry));
            Assert.False(new AddressZipFileProcessor(archive, TestData.Password).IsCryptedAndCanBeDecrypted("NOTICE.txt"));
            string plainFolder = TestData.NewFolder();
            Assert.False(new AddressZipFileProcessor(TestData.WriteArchive(plainFolder, encryptLicense: false), TestData.Password).IsCryptedAndCanBeDecrypted(TestData.LicenseEntry));
            Assert.False(new AddressZipFileProcessor(Path.Combine(folder, "missing.zip"), TestData.Password).IsCryptedAndCanBeDecrypted(TestData.LicenseEntry));
        }

        [Fact]
        public void EachEventCarriesItsEntries()
        {
            var processor = new AddressZipFileProcessor(TestData.WriteArchive(TestData.NewFolder()), TestData.Password);
            var zipcodeCsvs = new Dictionary<string, string>();
            var addressCsvs = new Dictionary<string, string>();
            var parcelDocuments = new List<BsonDocument>();
            List<string> shapefileParts = null;
            processor.OnCsvZipcodeFileStream += (s, e) => zipcodeCsvs.Add(e.CsvFileStreamItem.FileName, new StreamReader(e.CsvFileStreamItem.FileStream).ReadToEnd());
            processor.OnCsvAddressFileStream += (s, e) => addressCsvs.Add(e.CsvFileStreamItem.FileName, new StreamReader(e.CsvFileStreamItem.FileStream).ReadToEnd());
            processor.OnShapefileParcelsStreams += (s, e) =>
            {
                // The names are sorted because the order of the items in the event is not
                // asserted; the parts are expected under their archive paths in gis/.
                shapefileParts = e.ShapeFileStreamItems.Select(i => i.FileName).OrderBy(n => n).ToList();
                // The converter reads the parts through the event's streams rather than from a
                // path on disk.
                var converter = new ShapeFileBsonConverter("parcels.shp", new ShapeFeatureStreamDataReader(e.ShapeFileStreamItems));
                parcelDocuments.AddRange(converter.ParcelsAsBsonDocuments("ParcelGeography"));
            };

            processor.ProcessZipcodeCsvs();
            processor.ProcessAddressCsvs();
            processor.ProcessShapefiles();

            Assert.Equal(TestData.ZipcodeCsv, zipcodeCsvs["Zipcodes.csv"]);
            Assert.Equal(TestData.AddressCsv, addressCsvs["addresses.csv"]);
            // Add throws on a repeated name, so together with Single this shows each CSV event
            // fired exactly once.
            Assert.Single(zipcodeCsvs);
            Assert.Single(addressCsvs);
            Assert.Equal(new[] { "gis/parcels.dbf", "gis/parcels.shp", "gis/parcels.shx" }, shapefileParts);
            Assert.Equal(new[] { "P1", "P2", "P3" }, parcelDocuments.Select(d => d["PARCEL_ID"].AsString));
        }
    }
}
