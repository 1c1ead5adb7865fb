/*
 * Base for each collection wrapper: it holds the client, the database and the collection named by
 * the subclass's CollectionName. It also offers a document count, a drop-and-recreate, a text
 * index over all fields and a progress or error event. Subclasses report problems through
 * OnStatusUpdate instead of throwing.
 */
using MongoDB.Driver;
using MongoDB.Bson;
using System;

namespace GeoAddressStore.MongoDbObjects
{
    public abstract class MongoDbLookupEngine : IMongoLookup
    {
        #region Members

        protected internal MongoClient _client;
        protected internal IMongoDatabase _database;
        /// <summary>
        /// Handle to the collection named by CollectionName; DropReAddCollection replaces it.
        /// </summary>
        protected internal IMongoCollection<BsonDocument> _collection;

        /// <summary>
        /// Read inside the base constructor, so overrides must return a value without relying on
        /// fields the subclass constructor sets.
        /// </summary>
        public abstract string CollectionName { get; }

        public event EventHandler<StatusUpdateEventArgs> StatusUpdate;

        public long DocumentCount
        {
            get 
            {
                // An empty filter counts every document, and each read of the property makes a
                // server call.
                return _collection.CountDocuments(new BsonDocument());
            }
        }

        #endregion Members

        #region Constructor

        internal MongoDbLookupEngine(MongoClient client, IMongoDatabase database)
        {
            try
            {
                _client = client;
                _database = database;
                // GetCollection only gets a handle; the server creates the collection on first
                // write.
                _collection = _database.GetCollection<BsonDocument>(CollectionName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Drop and recreate the collection
        /// </summary>
        public void DropReAddCollection()
        {
            // Dropping also removes the collection's indexes, so the text and geospatial indexes
            // must be created again afterwards.
            _database.DropCollection(CollectionName);
            _collection = _database.GetCollection<BsonDocument>(CollectionName);
        }
                
        #endregion Constructor

        /// <summary>
        /// Create the Text Index. NOTE: With a large database, this takes a long time
        /// </summary>
        public void CreateTextIndex()
        {
            try
            {
                // "$**" indexes the text of every string field; MongoDB allows one text index per
                // collection, which $text queries use.
                IndexKeysDefinition<BsonDocument> indexKeysDefinition = Builders<BsonDocument>.IndexKeys.Text("$**");
                CreateIndexModel<BsonDocument> createIndexModel = new CreateIndexModel<BsonDocument>(indexKeysDefinition);
                _collection.Indexes.CreateOne(createIndexModel);
            }
            catch (Exception ex)
            {
                OnStatusUpdate(0, true, ex.Message);
            }

        }
        #region Events

        protected virtual void OnStatusUpdate(float percentComplete, bool hasError, string Message)
        {
            StatusUpdateEventArgs e = new StatusUpdateEventArgs();
            e.PercentComplete = percentComplete;
            e.HasError = hasError;
            e.Message = Message;

            // With no subscribers, the status or error message is silently dropped.
            if (StatusUpdate != null)
            {
                StatusUpdate(this, e);
            }
        }

        #endregion Events
    }
}
