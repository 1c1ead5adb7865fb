/*
 * Manages a local folder of zipped address archives and rebuilds the MongoDB address, parcel and
 * zipcode collections from them. ImportFromFile checks that an archive can be decrypted and asks
 * OnAcceptLicenses subscribers to accept its license before copying it into the AddressArchives
 * folder. ReloadAllAddressAssets drops and recreates the collections and their indexes, then runs
 * each archive through an AddressZipFileProcessor. That processor's stream events feed the
 * GeoSpatialAddresses loaders and add to a per-archive record count. Progress events from
 * GeoSpatialAddresses are relayed to StatusUpdate subscribers with rescaled percentages. The
 * static helpers probe a server without needing an instance.
 */
using GeoAddressStore.Archive;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Core.Clusters;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace GeoAddressStore
{
    public class MongoDbSetupEngine : IDisposable
    {
        private GeoSpatialAddresses _geoSpatialAddresses;
        /// <summary>
        /// Recomputed from _destinationFolder on each access; every archive copy, listing, reload
        /// and clear goes through this path.
        /// </summary>
        private string zippedAddressArchivesFolder { get { return System.IO.Path.Combine(_destinationFolder, "AddressArchives"); } }
        public event EventHandler<StatusUpdateEventArgs> StatusUpdate;
        public event EventHandler<MongoDbReverseGeocoder.AcceptLicensesEventArgs> OnAcceptLicenses;
        /// <summary>
        /// Holds the last non-empty progress message so that later message-less updates still carry
        /// a label.
        /// </summary>
        private string _currentState = "";
        /// <summary>
        /// Base value added to the scaled progress in DoStatusUpdate.
        /// </summary>
        private float _percentComplete = 0;
        private const string subPath = "MongoDbAssetsSource";
        private string _destinationFolder;
        /// <summary>
        /// Reset at the start of each archive and summed by the three stream handlers. It becomes
        /// the record count stored with that archive's import entry.
        /// </summary>
        private long _totalRecordsAdded = 0;
        /// <summary>
        /// Subscribes to the store's progress events here; Dispose removes that subscription.
        /// </summary>
        public MongoDbSetupEngine(string mongoDbHost, int mongoDbPort, string mongoDbDatabaseName, string appDataRootPath)
        {
            _destinationFolder = System.IO.Path.Combine(appDataRootPath, subPath);
            _geoSpatialAddresses = new GeoSpatialAddresses(mongoDbHost, mongoDbPort, mongoDbDatabaseName);
            //handle all updates
            _geoSpatialAddresses.StatusUpdate += new EventHandler<StatusUpdateEventArgs>(_geoSpatialAddresses_StatusUpdate);
        }
        /// <summary>
        /// Rescans the folder on each access and asks MongoDB per file whether it was imported. A
        /// missing folder gives an empty list rather than an error.
        /// </summary>
        public List<SetupFileItem> ImportedZipFiles
        {
            get
            {
                var returnList = new List<SetupFileItem>();
                if (System.IO.Directory.Exists(zippedAddressArchivesFolder))
                {
                    var zipFiles = System.IO.Directory.GetFiles(zippedAddressArchivesFolder, "*.zip");
                    foreach (var fName in zipFiles)
                    {
                        var item = new SetupFileItem()
                        {
                            FileType = "Archive",
                            FileName = System.IO.Path.GetFileName(fName),
                            IsInMongoDb = _geoSpatialAddresses.MongoSetup.IsFileImported(fName)
                        };
                        returnList.Add(item);
                    }
                }
                return returnList;
            }
        }

        #region Event Handling
        //Process updates from fileStore updates
        private void _geoSpatialAddresses_StatusUpdate(object sender, StatusUpdateEventArgs e)
        {
            // Error events pass through unchanged with the original sender. Other events are
            // rebased and re-sent from this engine.
            if (e.HasError)
            {
                if (StatusUpdate != null) StatusUpdate(sender, e);
            }
            else
            {
                if (!String.IsNullOrEmpty(e.Message)) _currentState = e.Message;
                // Forwards only the percentage; the message travels through _currentState.
                DoStatusUpdate(e.PercentComplete);
            }
        }

        private void DoStatusUpdate(float PercentComplete)
        {
            if (StatusUpdate != null)
            {
                StatusUpdateEventArgs args = new StatusUpdateEventArgs();
                args.HasError = false;
                args.Message = this._currentState;
                // Compresses the inner progress into a 30% band on top of _percentComplete. For
                // example, an inner 0.5 with a base of 0 is reported as 0.15.
                args.PercentComplete = _percentComplete + PercentComplete * .30f;
                StatusUpdate(this, args); //file-based setup started first
            }
        }
        #endregion
        /// <summary>
        /// Creates the folder first because both the license extraction and the copy write into it.
        /// If the archive cannot be decrypted or the license is declined, nothing is copied and no
        /// error is raised.
        /// </summary>
        public void ImportFromFile(string fileName, string zipPassword, string displayLicense)
        {
            CreateDestinationFolderStructure();
            var archiveProcessor = new AddressZipFileProcessor(fileName, zipPassword);

            if (archiveProcessor.IsCryptedAndCanBeDecrypted(displayLicense)) //this will call event that a charged user will respond to.  They can be shown legal material and asked to accept
            {
                string licenseText = archiveProcessor.ExtractLicenseText();
                bool licenseAccepted = VerifyLicenseText(licenseText);
                if (licenseAccepted) //user will be prompted to accept license before import
                {
                    archiveProcessor.ExtractLicenseFiles(zippedAddressArchivesFolder);
                    string nameNoPath = System.IO.Path.GetFileName(fileName);
                    // Overwrites any archive of the same name already in the folder.
                    System.IO.File.Copy(fileName, System.IO.Path.Combine(zippedAddressArchivesFolder, nameNoPath), true);
                }
            }
        }
        /// <summary>
        /// Failures come back as text rather than exceptions: a fixed message when decryption
        /// fails, or the full exception text.
        /// </summary>
        public string GetThirdPartyLicenseAgreementText(string fileNameNoPath, string zipPassword, string displayLicense)
        {
            string licText = "";
            try
            {
                var fileName = System.IO.Path.Combine(zippedAddressArchivesFolder, fileNameNoPath);
                var archiveProcessor = new AddressZipFileProcessor(fileName, zipPassword);
                if (archiveProcessor.IsCryptedAndCanBeDecrypted(displayLicense)) //this will call event that a charged user will respond to.  They can be shown legal material and asked to accept
                {
                    licText = archiveProcessor.ExtractLicenseText();
                }
                else
                {
                    licText = "Unable to extract license information.";
                }
            }
            catch (Exception x)
            {
                licText = "Exception: " + x.ToString();
            }
            return licText;
        }
        /// <summary>
        /// With no subscribers, the default false is returned, so the import is declined. Every
        /// subscriber gets the same args object, so the last one to set LicenseAccepted decides the
        /// result.
        /// </summary>
        public bool VerifyLicenseText(string licenseText)
        {
            var args = new MongoDbReverseGeocoder.AcceptLicensesEventArgs()
            {
                LicenseText = licenseText,
                LicenseAccepted = false
            };
            if (OnAcceptLicenses != null)
            {
                OnAcceptLicenses(this, args);
            }
            return args.LicenseAccepted;
        }
        private void CreateDestinationFolderStructure()
        {
            if (!System.IO.Directory.Exists(zippedAddressArchivesFolder)) System.IO.Directory.CreateDirectory(zippedAddressArchivesFolder);
        }

        /// <summary>
        /// Order matters: metadata first, then each collection is dropped and recreated with its
        /// indexes before any data is loaded. Zipcodes get only a text index. Because GetFiles runs
        /// outside the per-archive try, a missing archive folder throws out of this method after
        /// the collections have already been emptied.
        /// </summary>
        public void ReloadAllAddressAssets(string zipPassword)
        {
            _geoSpatialAddresses.InitializeMetaData();
            _geoSpatialAddresses.AddressLookup.DropReAddCollection();
            _geoSpatialAddresses.AddressLookup.CreateGeoSpatialndex();
            _geoSpatialAddresses.AddressLookup.CreateTextIndex();
            _geoSpatialAddresses.ParcelLookup.DropReAddCollection();
            _geoSpatialAddresses.ParcelLookup.CreateGeoSpatialndex();
            _geoSpatialAddresses.ParcelLookup.CreateTextIndex();
            _geoSpatialAddresses.ZipcodeLookup.DropReAddCollection();
            _geoSpatialAddresses.ZipcodeLookup.CreateTextIndex();

            var allZipArchives = System.IO.Directory.GetFiles(zippedAddressArchivesFolder, "*.zip");
            // TotalfileCount counts archives, while FileItemNumber is advanced once per stream
            // event in the handlers below.
            _geoSpatialAddresses.TotalfileCount = allZipArchives.Length;
            _geoSpatialAddresses.FileItemNumber = 0;
            foreach (var archiveFile in allZipArchives)
            {
                try //we need separate ImporterEngines for each zip archive to setup live stream based updates
                {
                    _totalRecordsAdded = 0;
                    var archiveFolderPath = (System.IO.Path.GetDirectoryName(archiveFile)); //the same folder as archive files
                    var nameNoExtension = (System.IO.Path.GetFileNameWithoutExtension(archiveFile));
                    // The temp folder "<archive name>_temp" sits beside the archive.
                    // CreateDirectory does nothing if it exists, and any files left over from an
                    // earlier run are then deleted.
                    var localExtractPath = System.IO.Path.Combine(archiveFolderPath, $"{nameNoExtension}_temp");
                    System.IO.Directory.CreateDirectory(localExtractPath);
                    DeleteAllFilesInDirectory(localExtractPath);

                    var zipFile = new AddressZipFileProcessor(archiveFile, zipPassword);
                    // These handlers are attached for this archive only and detached after its
                    // import is recorded.
                    zipFile.OnCsvAddressFileStream += ZipFile_OnCsvAddressFileStream;
                    zipFile.OnShapefileParcelsStreams += ZipFile_OnShapefileParcelsStreams;
                    zipFile.OnCsvZipcodeFileStream += ZipFile_OnCsvZipcodeFileStream;

                    zipFile.ProcessZipcodeCsvs(); //ZipCodes First
                    zipFile.ProcessAddressCsvs();
                    zipFile.ProcessShapefiles();

                    // Stored with the local clock time and the count gathered by the handlers
                    // during the three Process calls above.
                    _geoSpatialAddresses.MongoSetup.RecordImportedFile(System.IO.Path.GetDirectoryName(archiveFile), System.IO.Path.GetFileName(archiveFile), System.DateTime.Now, _totalRecordsAdded);
                    zipFile.OnCsvAddressFileStream -= ZipFile_OnCsvAddressFileStream;
                    zipFile.OnShapefileParcelsStreams -= ZipFile_OnShapefileParcelsStreams;
                    zipFile.OnCsvZipcodeFileStream -= ZipFile_OnCsvZipcodeFileStream;
                    DeleteAllFilesInDirectory(localExtractPath);
                    // Directory.Delete without recursion throws if subfolders remain. That throw
                    // is caught below after the import has already been recorded.
                    System.IO.Directory.Delete(localExtractPath); //clean-up
                }
                catch (System.Exception x)
                {
                    // A failing archive is reported as an error and skipped; the loop continues with
                    // the next, leaving it unrecorded and its temp folder in place.
                    if (StatusUpdate != null) StatusUpdate(this, new StatusUpdateEventArgs() { HasError = true, Message = x.Message });
                }
            }
        }

        //Live CSV Stream Processing, one at a time
        private void ZipFile_OnCsvAddressFileStream(object sender, CsvAddressesWrapper e)
        {
            var zipStreamItem = e.CsvFileStreamItem;
            _geoSpatialAddresses.FileItemNumber++;
            long currentLoaded = 0;
            // The loader sets currentLoaded to the count for this stream, which is then added to
            // the archive total.
            _geoSpatialAddresses.LoadAddressCsvFileFromStream(zipStreamItem, ref currentLoaded);
            _totalRecordsAdded += currentLoaded;
        }

        //Live shapefile stream Processing, a few at a time
        private void ZipFile_OnShapefileParcelsStreams(object sender, ShapefileParcelsWrapper e)
        {
            var shapeFileStreamList = e.ShapeFileStreamItems;
            _geoSpatialAddresses.FileItemNumber++;
            long currentLoaded = 0;
            // Receives a list of streams in one event; they are loaded as one item.
            _geoSpatialAddresses.LoadParcelShapeFileFromStreamList(shapeFileStreamList, ref currentLoaded);
            _totalRecordsAdded += currentLoaded;
        }

        //Live CSV Stream Processing, one at a time
        private void ZipFile_OnCsvZipcodeFileStream(object sender, CsvZipcodesWrapper e)
        {
            var zipStreamItem = e.CsvFileStreamItem;
            _geoSpatialAddresses.FileItemNumber++;
            long currentLoaded = 0;
            _geoSpatialAddresses.LoadZipcodeCsvFileFromStream(zipStreamItem, ref currentLoaded);
            _totalRecordsAdded += currentLoaded;
        }

        /// <summary>
        /// Reports 25% and then deletes only the top-level files in the archive folder. The MongoDB
        /// collections and any subfolders are left as they are.
        /// </summary>
        public void ClearAllAssets()
        {
            DoSimpleStatus("Removing Files...", 0.25f);

            if (System.IO.Directory.Exists(_destinationFolder))
            {
                if (System.IO.Directory.Exists(zippedAddressArchivesFolder))
                {
                    DeleteAllFilesInDirectory(zippedAddressArchivesFolder);
                }
            }
        }

        /// <summary>
        /// Deletes top-level files only; subdirectories and their contents stay.
        /// </summary>
        private void DeleteAllFilesInDirectory(string directory)
        {
            System.IO.DirectoryInfo di = new DirectoryInfo(directory);

            foreach (FileInfo file in di.GetFiles())
            {
                file.Delete();
            }
        }
        private void DoSimpleStatus(string message, float percentComplete)
        {
            if (StatusUpdate != null)
            {
                StatusUpdateEventArgs args = new StatusUpdateEventArgs();
                args.HasError = false;
                args.Message = message;
                args.PercentComplete = percentComplete;
                // Sends the percentage as given, without the 30% scaling that DoStatusUpdate
                // applies.
                StatusUpdate(this, args); //file-based setup started first
            }
        }

        #region IDisposable Support

        public void Dispose()
        {
            // Removing a freshly built delegate works because delegates compare equal by target
            // and method.
            _geoSpatialAddresses.StatusUpdate -= new EventHandler<StatusUpdateEventArgs>(_geoSpatialAddresses_StatusUpdate);
        }

        #endregion


        #region static methods
        /// <summary>
        /// Pings the server, so the client has connected before the cluster state is read; an
        /// unreachable server gives false after the 2 s timeout.
        /// </summary>
        public static bool IsMongoDbInstalled(string mongoDbHost, int mongoDbPort)
        {
            bool returnBool = false;
            try
            {
                //https://mongodb.github.io/mongo-csharp-driver/2.1/reference/driver/connecting/#standard-connection-with-connection-pooling
                MongoClientSettings settings = new MongoClientSettings();
                settings.ConnectTimeout = TimeSpan.FromMilliseconds(GeoSpatialAddresses._connectTimeoutMilliseconds);
                settings.ServerSelectionTimeout = TimeSpan.FromMilliseconds(GeoSpatialAddresses._ServerSelectionTimeoutMilliseconds);
                settings.Server = new MongoServerAddress(mongoDbHost, mongoDbPort);
                var client = new MongoClient(settings);
                client.GetDatabase("admin").RunCommand<BsonDocument>(new BsonDocument("ping", 1));
                // The cluster state is read after the ping, so a reachable server reports
                // Connected; any failure falls through to false.
                var status = client.Cluster.Description.State;
                if (status == ClusterState.Connected)
                {
                    returnBool = true;
                }
            }
            catch
            {
                returnBool = false;
            }
            return returnBool;
        }
        /// <summary>
        /// Connection and selection timeouts are fixed at 30 s, but Wait returns false once
        /// pingTimeoutMs passes without completion. A faulted ping throws an AggregateException
        /// from Wait, which is caught and gives false.
        /// </summary>
        public static bool CheckIsMongoLiveWithPing(string mongoDbHost, int mongoDbPort, string dbName, int pingTimeoutMs)
        {
            bool returnBool = false;
            try
            {
                MongoClientSettings settings = new MongoClientSettings();
                settings.ConnectTimeout = TimeSpan.FromMilliseconds(30000);
                settings.ServerSelectionTimeout = TimeSpan.FromMilliseconds(30000);
                settings.Server = new MongoServerAddress(mongoDbHost, mongoDbPort);
                var client = new MongoClient(settings);

                var db = client.GetDatabase(dbName);
                //https://docs.mongodb.com/manual/reference/command/ping/
                returnBool = db.RunCommandAsync<BsonDocument>("{ping:1}").Wait(pingTimeoutMs);
            }
            catch (System.Exception)
            {
                returnBool = false; //Call Timeout exception
            }
            return returnBool;
        }
        public static bool DoesMongoDbDatabaseExist(string mongoDbHost, int mongoDbPort, string mongoDbDatabaseName)
        {
            bool returnBool = false;
            try
            {
                //https://mongodb.github.io/mongo-csharp-driver/2.1/reference/driver/connecting/#standard-connection-with-connection-pooling
                MongoClientSettings settings = new MongoClientSettings();
                settings.ConnectTimeout = TimeSpan.FromMilliseconds(GeoSpatialAddresses._connectTimeoutMilliseconds);
                settings.ServerSelectionTimeout = TimeSpan.FromMilliseconds(GeoSpatialAddresses._ServerSelectionTimeoutMilliseconds);
                settings.Server = new MongoServerAddress(mongoDbHost, mongoDbPort);
                var client = new MongoClient(settings);
                client.GetDatabase("admin").RunCommand<BsonDocument>(new BsonDocument("ping", 1));
                var status = client.Cluster.Description.State;

                //is mongo
                if (status == ClusterState.Connected)
                {
                    // Walks every batch of the name cursor. An exact, case-sensitive match sets
                    // the result; a missing database leaves it false.
                    var databases = client.ListDatabaseNames();
                    while (databases.MoveNext())
                    {
                        foreach (var dbName in databases.Current)
                        {
                            if (dbName == mongoDbDatabaseName)
                            {
                                returnBool = true;
                            }
                        }
                    }
                }
            }
            catch
            {
                returnBool = false;
            }
            return returnBool;
        }
        #endregion
    }
}
