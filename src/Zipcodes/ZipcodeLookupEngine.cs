using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GeoAddressStore.MongoDbObjects;

namespace GeoAddressStore.Zipcodes
{
    /// <summary>
    /// Lookups against the "Zipcodes" collection with a process-wide cache of single zip lookups.
    /// </summary>
    class ZipcodeLookupEngine : MongoDbObjects.MongoDbLookupEngine, IZipcodeLookupEngine
    {
        #region Properties

        public override string CollectionName
        {
            get
            {
                return "Zipcodes";
            }
        }
        //Cached items from invidual LookUps
        private static List<ZipCityStateRecord> cachedZipcodes = new List<ZipCityStateRecord>();
        #endregion

        public ZipcodeLookupEngine(MongoClient client, IMongoDatabase database)
            : base(client, database)
        {

        }

        //load in a lot at once
        public void LoadZipcodesFromZipcodeProvider(IZipcodeProvider ZipcodeProvider)
        {
            try
            {
                // InsertMany pulls the provider's lazy sequence; an error is reported as status
                // rather than thrown, and records already sent stay inserted.
                _collection.InsertMany(ZipcodeProvider.ZipcodesAsBsonDocuments());
            }
            catch (Exception x)
            {
                OnStatusUpdate(0, true, x.Message);
            }
        }

        //"Zip": "29929",
        //"City": "Beaufort",
        //"State": "SC"

        internal ZipCityStateRecord getCachedCityStateFromZip(string zipCode)
        {           
            // Linear search through the cache, so lookups slow as more distinct zips are cached.
            var zip = cachedZipcodes.Where(z => z.Zip == zipCode).FirstOrDefault();
            if (zip == null)
            {
                //cache it
                var newZip = getCityStateFromZip(zipCode);
                // Misses are cached too, as a record with only Zip set, so a zip added later is
                // never found here.
                cachedZipcodes.Add(newZip);
                return newZip;
            }
            else
            {
                return zip; //quick
            }
        }
        private ZipCityStateRecord getCityStateFromZip(string zipCode)
        {
            var returnValues = new ZipCityStateRecord();
            returnValues.Zip = zipCode;
            var zipFilter = new BsonDocument("Zip", new BsonDocument("$eq", zipCode));
            var foundBson = _collection.Find(zipFilter).FirstOrDefault();
            if (foundBson != null)
            {
                returnValues = getZipCityStateFromBsonDocument(foundBson);
            }
            return returnValues;
        }
              
        public List<string> zipCodesForCityState(string city, string state, int MaxRecords)
        {
            BsonDocument cityState;
            if (string.IsNullOrEmpty(state))
            {
                // The input is regex-escaped and wrapped in .*, giving a case-insensitive
                // substring match; a null city matches every document.
                cityState = new BsonDocument("City", new BsonDocument("$regex", string.Format("(?i).*{0}.*", Regex.Escape(city ?? ""))));
            }
            else
            {
                cityState = new BsonDocument("$and",
                new BsonArray{
                    new BsonDocument("City", new BsonDocument("$regex", string.Format("(?i).*{0}.*", Regex.Escape(city ?? "")))),
                    new BsonDocument("State", new BsonDocument("$regex", string.Format("(?i).*{0}.*", Regex.Escape(state))))
                    }
                );
            }

            //https://docs.mongodb.com/manual/reference/operator/query/regex/
            // (?i) — Ignore case for match.
            // \\b — Word boundary.
            // \b — At beginning of a word.
            // .* — Between nothing and any number of characters.
            // (?m) — Multi-line search.
            // \\d — Numbers.
            // \\w — Word.
            // \\s — Whitespace.
            // \\W — Not a word.
            // [abc] — Set contains character a, b or c.   [^abc] — Set does not contain character a, b or c.

            return _collection.Find(cityState).Limit(MaxRecords).ToList().Select(bson => getZipCityStateFromBsonDocument(bson)).Select(z => z.Zip).ToList();
        }

        //
        //   ALL BSON Field Names
        //"_id"
        //, "City" , "State" , "Zip"

        private ZipCityStateRecord getZipCityStateFromBsonDocument(BsonDocument bsonDoc)
        {
            var returnItem = new ZipCityStateRecord();

            if (bsonDoc.Names.Contains("City"))
            {
                returnItem.City = bsonDoc["City"].AsString;
                // Stores the title-cased city so callers get display casing regardless of stored
                // casing.
                returnItem.City = returnItem.CityTitleCase; //we have to do this here instead as C#
            }

            if (bsonDoc.Names.Contains("State"))
            {
                // Uppercased so state codes compare consistently.
                returnItem.State = bsonDoc["State"].AsString.ToUpper();
            }
            if (bsonDoc.Names.Contains("Zip"))
            {
                returnItem.Zip = bsonDoc["Zip"].AsString;
            }

            return returnItem;
        }

    }
}
