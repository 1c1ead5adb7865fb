using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GeoAddressStore.Archive
{
    /// <summary>
    /// Reads a password-protected address archive: its licence text entry, its zip code and
    /// address CSV entries and its parcel shapefiles. Each entry is handed to the listeners as a
    /// decrypted stream while the archive is open.
    /// </summary>
    public class AddressZipFileProcessor
    {
        /// <summary>
        /// The shapefile parts that ShapeFeatureStreamDataReader knows.
        /// </summary>
        private static readonly string[] _shapefilePartExtensions = { ".SHP", ".DBF", ".SHX", ".CPG", ".PRJ", ".SBN", ".SBX" };

        private string _fileName;
        private string _zipPassword;
        private string _displayLicense;

        public event EventHandler<CsvZipcodesWrapper> OnCsvZipcodeFileStream;
        public event EventHandler<CsvAddressesWrapper> OnCsvAddressFileStream;
        public event EventHandler<ShapefileParcelsWrapper> OnShapefileParcelsStreams;

        public AddressZipFileProcessor(string fileName, string zipPassword)
        {
            _fileName = fileName;
            _zipPassword = zipPassword;
        }

        /// <summary>
        /// True only when the licence entry is encrypted and the password opens it; a missing
        /// file, entry or a wrong password gives false. The entry is remembered for the licence
        /// calls that follow.
        /// </summary>
        public bool IsCryptedAndCanBeDecrypted(string displayLicense)
        {
            _displayLicense = displayLicense;
            try
            {
                using (ZipFile zipFile = OpenZipFile())
                {
                    ZipEntry licenseEntry = GetLicenseEntry(zipFile);
                    if (licenseEntry == null || !licenseEntry.IsCrypted)
                    {
                        return false;
                    }
                    // A wrong password fails while the entry is read. The traditional encryption
                    // checks the password by one header byte only, so its content is also checked
                    // against the entry's CRC; AES entries check it themselves.
                    Crc32 crc = new Crc32();
                    using (Stream licenseStream = zipFile.GetInputStream(licenseEntry))
                    {
                        byte[] buffer = new byte[4096];
                        int count;
                        while ((count = licenseStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            crc.Update(new ArraySegment<byte>(buffer, 0, count));
                        }
                    }
                    return licenseEntry.AESKeySize > 0 || crc.Value == licenseEntry.Crc;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The decrypted text of the licence entry named in IsCryptedAndCanBeDecrypted.
        /// </summary>
        public string ExtractLicenseText()
        {
            using (ZipFile zipFile = OpenZipFile())
            using (StreamReader reader = new StreamReader(zipFile.GetInputStream(GetLicenseEntry(zipFile))))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Writes the decrypted licence entry into the folder under its own file name.
        /// </summary>
        public void ExtractLicenseFiles(string folder)
        {
            using (ZipFile zipFile = OpenZipFile())
            {
                ZipEntry licenseEntry = GetLicenseEntry(zipFile);
                using (Stream licenseStream = zipFile.GetInputStream(licenseEntry))
                using (FileStream fileStream = File.Create(Path.Combine(folder, Path.GetFileName(licenseEntry.Name))))
                {
                    licenseStream.CopyTo(fileStream);
                }
            }
        }

        /// <summary>
        /// Raises OnCsvZipcodeFileStream once for each .csv entry whose file name contains
        /// "zipcode", in any case.
        /// </summary>
        public void ProcessZipcodeCsvs()
        {
            ProcessCsvs(true, item => OnCsvZipcodeFileStream?.Invoke(this, new CsvZipcodesWrapper() { CsvFileStreamItem = item }));
        }

        /// <summary>
        /// Raises OnCsvAddressFileStream once for each other .csv entry.
        /// </summary>
        public void ProcessAddressCsvs()
        {
            ProcessCsvs(false, item => OnCsvAddressFileStream?.Invoke(this, new CsvAddressesWrapper() { CsvFileStreamItem = item }));
        }

        /// <summary>
        /// Raises OnShapefileParcelsStreams once for each .shp entry, with the entries of the same
        /// path and name whose extensions are shapefile parts, the .shp among them.
        /// </summary>
        public void ProcessShapefiles()
        {
            using (ZipFile zipFile = OpenZipFile())
            {
                List<ZipEntry> entries = zipFile.Cast<ZipEntry>().Where(e => e.IsFile).ToList();
                foreach (ZipEntry shapeEntry in entries.Where(e => HasExtension(e, ".SHP")).ToList())
                {
                    string shapeNameNoExtension = RemoveExtension(shapeEntry.Name);
                    List<ZipfileStreamItem> shapeFileStreamItems = entries
                        .Where(e => string.Equals(RemoveExtension(e.Name), shapeNameNoExtension, StringComparison.OrdinalIgnoreCase)
                            && _shapefilePartExtensions.Any(extension => HasExtension(e, extension)))
                        .Select(e => new ZipfileStreamItem() { FileName = e.Name, FileStream = zipFile.GetInputStream(e) })
                        .ToList();
                    OnShapefileParcelsStreams?.Invoke(this, new ShapefileParcelsWrapper() { ShapeFileStreamItems = shapeFileStreamItems });
                    shapeFileStreamItems.ForEach(item => item.FileStream.Dispose());
                }
            }
        }

        private void ProcessCsvs(bool zipcodeCsvs, Action<ZipfileStreamItem> raiseEvent)
        {
            using (ZipFile zipFile = OpenZipFile())
            {
                foreach (ZipEntry entry in zipFile.Cast<ZipEntry>().ToList())
                {
                    bool isZipcodeCsv = Path.GetFileName(entry.Name).IndexOf("zipcode", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (entry.IsFile && HasExtension(entry, ".CSV") && isZipcodeCsv == zipcodeCsvs)
                    {
                        using (Stream entryStream = zipFile.GetInputStream(entry))
                        {
                            raiseEvent(new ZipfileStreamItem() { FileName = entry.Name, FileStream = entryStream });
                        }
                    }
                }
            }
        }

        private ZipFile OpenZipFile()
        {
            ZipFile zipFile = new ZipFile(_fileName);
            zipFile.Password = _zipPassword;
            return zipFile;
        }

        private ZipEntry GetLicenseEntry(ZipFile zipFile)
        {
            int index = zipFile.FindEntry(_displayLicense, true);
            return index < 0 ? null : zipFile[index];
        }

        private static bool HasExtension(ZipEntry entry, string extension)
        {
            return string.Equals(Path.GetExtension(entry.Name), extension, StringComparison.OrdinalIgnoreCase);
        }

        private static string RemoveExtension(string entryName)
        {
            return entryName.Substring(0, entryName.Length - Path.GetExtension(entryName).Length);
        }
    }
}
