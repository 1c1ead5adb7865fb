// Stand-in for a MongoDB server, which cannot be had here: the commands and the in-memory store.
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MongoStandIn
{
    /// <summary>
    /// One collection: its documents in insertion order and its indexes' key documents.
    /// </summary>
    public class StoredCollection
    {
        public List<BsonDocument> Documents { get; } = new List<BsonDocument>();
        public List<BsonDocument> Indexes { get; } = new List<BsonDocument>();

        public bool HasIndexOfType(string field, string indexType)
        {
            return Indexes.Any(index => index["key"].AsBsonDocument.Elements.Any(key =>
                key.Value == indexType && (field == null || key.Name == field)));
        }
    }

    /// <summary>
    /// Runs one command against the databases held in memory. A command that fails, or that is
    /// unknown, gets ok: 0 with the error's message, as MongoDB answers.
    /// </summary>
    public class CommandHandler
    {
        private readonly Dictionary<string, Dictionary<string, StoredCollection>> _databases = new Dictionary<string, Dictionary<string, StoredCollection>>();
        private readonly object _lock = new object();
        private readonly TextWriter _log;

        public CommandHandler(TextWriter log)
        {
            _log = log;
        }

        public BsonDocument Run(string database, BsonDocument command, int connectionId)
        {
            string name = command.GetElement(0).Name;
            _log?.WriteLine("{0} {1}.{2}", name, database, command[0]);
            try
            {
                lock (_lock)
                {
                    BsonDocument answer = Answer(database, name, command, connectionId);
                    answer["ok"] = 1.0;
                    return answer;
                }
            }
            catch (Exception ex)
            {
                _log?.WriteLine("  error: {0}", ex.Message);
                // Every failure other than an unknown command gets code 2, BadValue, where MongoDB
                // gives each error its own code.
                int code = ex is CommandNotFoundException ? 59 : 2;
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", ex.Message }, { "code", code }, { "codeName", code == 59 ? "CommandNotFound" : "BadValue" } };
            }
        }

        private BsonDocument Answer(string database, string name, BsonDocument command, int connectionId)
        {
            switch (name.ToLowerInvariant())
            {
                case "hello":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "ismaster", true }, { "isWritablePrimary", true }, { "helloOk", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                        { "localTime", DateTime.UtcNow }, { "minWireVersion", 0 }, { "maxWireVersion", 8 },
                        { "readOnly", false }, { "connectionId", connectionId }
                    };
                case "ping":
                    return new BsonDocument();
                case "listdatabases":
                    return new BsonDocument
                    {
                        { "databases", new BsonArray(_databases.Where(d => d.Value.Count > 0).Select(d => new BsonDocument { { "name", d.Key }, { "sizeOnDisk", 0 }, { "empty", false } })) },
                        { "totalSize", 0 }
                    };
                case "find":
                    return Find(database, command);
                case "insert":
                    return Insert(database, command);
                case "aggregate":
                    return Aggregate(database, command);
                case "createindexes":
                    return CreateIndexes(database, command);
                case "drop":
                    GetDatabase(database).Remove(command["drop"].AsString);
                    return new BsonDocument("ns", database + "." + command["drop"].AsString);
                default:
                    throw new CommandNotFoundException(string.Format("no such command: '{0}'", name));
            }
        }

        private Dictionary<string, StoredCollection> GetDatabase(string database)
        {
            if (!_databases.TryGetValue(database, out Dictionary<string, StoredCollection> collections))
            {
                collections = new Dictionary<string, StoredCollection>();
                _databases[database] = collections;
            }
            return collections;
        }

        /// <summary>
        /// A collection that does not exist reads as empty; create makes it.
        /// </summary>
        private StoredCollection GetCollection(string database, string collection, bool create)
        {
            Dictionary<string, StoredCollection> collections = GetDatabase(database);
            if (!collections.TryGetValue(collection, out StoredCollection stored))
            {
                stored = new StoredCollection();
                if (create)
                {
                    collections[collection] = stored;
                }
            }
            return stored;
        }

        private static BsonDocument CursorAnswer(string database, string collection, IEnumerable<BsonDocument> documents)
        {
            return new BsonDocument("cursor", new BsonDocument
            {
                { "firstBatch", new BsonArray(documents) }, { "id", 0L }, { "ns", database + "." + collection }
            });
        }

        /// <summary>
        /// Every match in one batch, nearest first under $near; limit 0 means no limit.
        /// </summary>
        private BsonDocument Find(string database, BsonDocument command)
        {
            string collection = command["find"].AsString;
            // Only filter and limit are read; sort, skip and projection are ignored, unlike
            // MongoDB, which applies them.
            IEnumerable<BsonDocument> results = new QueryMatcher(GetCollection(database, collection, false)).Find(command.GetValue("filter", new BsonDocument()).AsBsonDocument);
            int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
            if (limit > 0)
            {
                results = results.Take(limit);
            }
            return CursorAnswer(database, collection, results);
        }

        private BsonDocument Insert(string database, BsonDocument command)
        {
            StoredCollection stored = GetCollection(database, command["insert"].AsString, true);
            BsonArray documents = command["documents"].AsBsonArray;
            // There is no duplicate check on _id: a document whose _id is already stored is added
            // again, where MongoDB rejects it with a duplicate key error.
            foreach (BsonDocument document in documents)
            {
                if (!document.Contains("_id"))
                {
                    document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                }
                stored.Documents.Add(document);
            }
            return new BsonDocument("n", documents.Count);
        }

        /// <summary>
        /// The pipeline that CountDocuments sends: $match, then a $group whose accumulators are
        /// each a $sum of a constant. As in MongoDB, a $group over nothing gives no document.
        /// </summary>
        private BsonDocument Aggregate(string database, BsonDocument command)
        {
            string collection = command["aggregate"].AsString;
            StoredCollection stored = GetCollection(database, collection, false);
            List<BsonDocument> results = stored.Documents;
            foreach (BsonDocument stage in command["pipeline"].AsBsonArray)
            {
                BsonElement operation = stage.GetElement(0);
                if (operation.Name == "$match")
                {
                    // Each $match filters the whole stored collection, not the output of the stage
                    // before it as in MongoDB, so a $match after a $group sees the stored
                    // documents again.
                    results = new QueryMatcher(stored).Find(operation.Value.AsBsonDocument);
                }
                else if (operation.Name == "$group")
                {
                    BsonDocument group = new BsonDocument();
                    foreach (BsonElement field in operation.Value.AsBsonDocument)
                    {
                        // The _id expression is copied, not evaluated, so all matches form one
                        // group, unlike MongoDB, which groups per distinct _id value; a $sum of 1
                        // over 7 matches gives 7.
                        group[field.Name] = field.Name == "_id" ? field.Value : field.Value["$sum"].ToInt64() * results.Count;
                    }
                    results = results.Count == 0 ? new List<BsonDocument>() : new List<BsonDocument> { group };
                }
                else
                {
                    throw new ArgumentException(string.Format("Unrecognized pipeline stage name: '{0}'", operation.Name));
                }
            }
            return CursorAnswer(database, collection, results);
        }

        private BsonDocument CreateIndexes(string database, BsonDocument command)
        {
            bool created = !GetDatabase(database).ContainsKey(command["createIndexes"].AsString);
            StoredCollection stored = GetCollection(database, command["createIndexes"].AsString, true);
            int before = stored.Indexes.Count + 1;
            foreach (BsonDocument index in command["indexes"].AsBsonArray)
            {
                // An index whose name is already present is kept unchanged even when its keys
                // differ, where MongoDB fails the command.
                if (!stored.Indexes.Any(i => i["name"] == index["name"]))
                {
                    stored.Indexes.Add(index);
                }
            }
            return new BsonDocument
            {
                { "createdCollectionAutomatically", created }, { "numIndexesBefore", before }, { "numIndexesAfter", stored.Indexes.Count + 1 }
            };
        }

        private class CommandNotFoundException : Exception
        {
            public CommandNotFoundException(string message) : base(message)
            {
            }
        }
    }
}
