using System;
using MongoDB.Driver;
using MongoDB.Bson;

namespace GeoAddressStore.MongoDbObjects
{
    /// <summary>
    /// Records the archives that have been imported in the "SetupMetaData" collection, one
    /// document shaped like AddressSettingsFile per import; failures are reported through
    /// StatusUpdate, not thrown.
    /// </summary>
    public class MongoSetupMetaData : MongoDbLookupEngine, IMongoSetupMetaData
    {
        public override string CollectionName
        {
            get { return "SetupMetaData"; }
        }

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public MongoSetupMetaData(MongoClient client, IMongoDatabase database)
            : base(client, database)
        {
        }
        #endregion Constructor

        #region Methods

        /// <summary>
        /// Add a new record
        /// </summary>
        public void RecordImportedFile(string folder, string fileName, DateTime timeStamp, long count)
        {
            try
            {
                var settingsFile = new AddressSettingsFile()
                {
                    TimeStamp = string.Format("{0:u}", timeStamp),
                    Folder = folder,
                    FileName = fileName,
                    Count = count
                };
                _collection.InsertOne(settingsFile.ToBsonDocument());
            }
            catch (Exception ex)
            {
                OnStatusUpdate(0, true, ex.Message);
            }
        }

        /// <summary>
        /// True when a record holds the path's folder and file name; false when none does or the
        /// lookup fails.
        /// </summary>
        public bool IsFileImported(string FilePath)
        {
            try
            {
                var filter = new BsonDocument("$and", new BsonArray()
                    .Add(new BsonDocument("Folder", System.IO.Path.GetDirectoryName(FilePath)))
                    .Add(new BsonDocument("FileName", System.IO.Path.GetFileName(FilePath))));
                return _collection.Find(filter).Limit(1).FirstOrDefault() != null;
            }
            catch (Exception ex)
            {
                OnStatusUpdate(0, true, ex.Message);
                return false;
            }
        }

        #endregion Methods
    }
}
