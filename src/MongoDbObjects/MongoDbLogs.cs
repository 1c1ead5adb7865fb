/*
 * Writes setup errors to the "SetupErrorLog" collection, and defines two plain record classes for
 * settings errors and address settings files. Each record method builds a BsonDocument stamped
 * with the current UTC time and inserts it. Insert failures go out through the StatusUpdate event
 * instead of being thrown.
 */
using System;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace GeoAddressStore.MongoDbObjects
{
    public class SettingsError
    {
        public string TimeStamp { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class MongoSetupErrorLog : MongoDbLookupEngine
    {
        /// <summary>
        /// The base constructor reads this to pick the collection before this class's constructor
        /// body runs, so it must not depend on instance state.
        /// </summary>
        public override string CollectionName
        {
            get { return "SetupErrorLog"; }
        }

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
         public MongoSetupErrorLog(MongoClient client, IMongoDatabase database)
             : base(client, database)
        {
        }
        #endregion Constructor

        #region Methods

        /// <summary>
        /// Add a new record
        /// </summary>
        public void RecordSetupErrorMessage(string source, string message)
        {
            // A failed insert must not throw out of the logger, so errors are caught and reported.
            try
            {
                 var document = new BsonDocument();
                 // "{0:u}" gives a sortable form such as "2000-01-31 13:05:00Z"; the time is taken
                 // in UTC, as the trailing Z says.
                 document.Add("TimeStamp", string.Format("{0:u}",DateTime.UtcNow));
                 document.Add("Message", message);
                 document.Add("Source", source);
                
                 _collection.InsertOne(document);
            }
            catch (Exception ex)
            {
                 // Logging failures go only to StatusUpdate subscribers; with none, they are lost.
                 OnStatusUpdate(0, true, ex.Message);
            }
        }

        /// <summary>
        /// Records the exception's message, source and stack trace, plus one level of inner
        /// exception; deeper inner exceptions are not stored.
        /// </summary>
        public void RecordSetupError(Exception exception)
        {
            try
            {
                var document = new BsonDocument();
                document.Add("TimeStamp", string.Format("{0:u}", DateTime.UtcNow));
                document.Add("Message", exception.Message);
                // Source and StackTrace can be null when the exception was never thrown; the
                // document then stores BSON null.
                document.Add("Source", exception.Source);
                document.Add("StackTrace", exception.StackTrace);

                // Only the immediate inner exception is copied, with field names prefixed
                // "InnerException_".
                if (exception.InnerException != null)
                {
                    document.Add("InnerException_Message", exception.InnerException.Message);
                    document.Add("InnerException_Source", exception.InnerException.Source);
                    document.Add("InnerException_StackTrace", exception.InnerException.StackTrace);
                }
               

                _collection.InsertOne(document);
            }
            catch (Exception ex)
            {
                OnStatusUpdate(0, true, ex.Message);
            }
        }

        #endregion Methods
    }

    public class AddressSettingsFile
    {
        public string TimeStamp { get; set; }
        public string Folder { get; set; }
        public string FileName { get; set; }
        public long Count { get; set; }
    }
}
