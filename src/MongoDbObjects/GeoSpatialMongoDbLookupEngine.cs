/*
 * Builds MongoDB query filters for address lookups against a geometry field whose name each
 * subclass supplies, and adds helpers that create a 2dsphere index and check geometry. The street
 * filters join a $text search on the street name with a case-insensitive "contains" regex on the
 * important part of the name. They also add city, state and postcode clauses in which an empty
 * stored value still matches. Each variant that takes a street number hands off to its no-number
 * twin when the number is null or empty. The geometry filters wrap GeoJsonHelper output in $near,
 * $geoWithin or $geoIntersects. MongoDB needs a text index for $text and a geospatial index for
 * $near, so the collection must be indexed before these filters are run.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GeoAddressStore.MongoDbObjects
{
    public abstract class GeoSpatialMongoDbLookupEngine : MongoDbLookupEngine
    {
        #region Members

        /// <summary>
        /// Field that holds each document's geometry; it keys every geo filter in this class and
        /// the 2dsphere index.
        /// </summary>
        public abstract string GeoSpatialColumnName { get; }

        #endregion Members        

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        internal GeoSpatialMongoDbLookupEngine(MongoClient client, IMongoDatabase database) : base(client, database)
        {            
        }

        #endregion Constructor

        #region Geospatial

        /// <summary>
        /// Test to see if a loaded Document has valid Geometry
        /// </summary>
        /// <param name="bsonDocument"></param>
        /// <returns></returns>
        public bool IndexGeometryIsValid(BsonDocument bsonDocument)
        {
            // Stays false unless the query below runs without the server rejecting it.
            bool IsValid = false;
            try
            {
                // Uses the given document as the $geometry of a $geoIntersects query, so the
                // server parses it; malformed geometry makes the query throw.
                var filterDefinition = new BsonDocument(GeoSpatialColumnName,
                    new BsonDocument("$geoIntersects",
                    new BsonDocument("$geometry",
                    bsonDocument)));

                // Limit(1) keeps the probe cheap; the result itself is never used.
                var collectionFluent = _collection.Find(filterDefinition).Limit(1);
                var items = collectionFluent.ToEnumerable();

                // Find is lazy, so enumerating the results is what actually sends the query;
                // without this loop no server error could surface.
                foreach (var x in items)
                    break; //We only want the first one if it exists

                // Reached whether or not a document matched; only acceptance of the geometry
                // matters.
                IsValid = true;
            }
            catch (Exception)
            {
                // Any exception gives false, including connection failures, not just bad geometry.
                IsValid = false;
            }

            return IsValid;
        }

        /// <summary>
        /// Create the GeoSpatial Index. NOTE: With a large database, this takes a long time
        /// </summary>
        public void CreateGeoSpatialndex()
        {
            try
            {
                // Builds a 2dsphere key on the geometry field, which $near needs.
                IndexKeysDefinition<BsonDocument> indexKeysDefinition = Builders<BsonDocument>.IndexKeys.Geo2DSphere(GeoSpatialColumnName);
                CreateIndexModel<BsonDocument> createIndexModel = new CreateIndexModel<BsonDocument>(indexKeysDefinition);
                _collection.Indexes.CreateOne(createIndexModel);
            }
            catch (Exception ex)
            {
                // Failures are reported through StatusUpdate with 0 percent and the error flag
                // set, and are not rethrown.
                OnStatusUpdate(0, true, ex.Message);
            }
        }

        /// <summary>
        /// Geo-Spatial Near Coordinates Filter
        /// </summary>
        protected internal BsonDocument NearGeoCoordinateFilter(GeoCoordinate geoCoordinate, double distanceMeters)
        {
            // With a $geometry point, $near measures $maxDistance in meters and returns results
            // nearest first; $minDistance 0 keeps points at the exact coordinate.
            return new BsonDocument(GeoSpatialColumnName,
                new BsonDocument("$near",
                new BsonDocument("$geometry", GeoJsonHelper.AsCustomBsonDocument(geoCoordinate))
                .Add("$maxDistance",distanceMeters)
                .Add("$minDistance",0)));
        }

        /// <summary>
        /// Filter for street plus city, state and postcode; every clause in the $and must hold.
        /// </summary>
        protected internal BsonDocument FullStreetCityStateZipSearchFilter(string streetNumber, string streetName, string streetNameImportant, 
            string city, List<string> cityZipcodes, string state, string postCode)
        {
            // With no street number, the clause on the number is simply left out.
            if (string.IsNullOrEmpty(streetNumber))
                return StreetNameCityStateZipSearchFilter(streetName, streetNameImportant, 
                    city, cityZipcodes, state, postCode);
            else
            {
                // The city $or matches when City contains the city text, City is empty, PostCode
                // is one of cityZipcodes, or PostCode is empty, so records with missing city data
                // are not excluded.
                return new BsonDocument("$and", 
                            new BsonArray()
                    .Add( new BsonDocument("StreetNumber", new BsonDocument("$eq", streetNumber)))
                    .Add( new BsonDocument("$text", new BsonDocument() 
                        .Add("$search", streetName)))
                    .Add( new BsonDocument() 
                        .Add("StreetName", new BsonDocument() 
                            .Add("$regex", ContainsIgnoreCasePattern(streetNameImportant))))
                    .Add( new BsonDocument("$or", new BsonArray()
                        .Add( new BsonDocument()
                            .Add("City", new BsonDocument("$regex", ContainsIgnoreCasePattern(city))))
                        .Add( new BsonDocument()
                            .Add("City", new BsonDocument("$eq", "")))
                        .Add( CityZipcodesFilter(cityZipcodes))
                        .Add( new BsonDocument()
                            .Add("PostCode", new BsonDocument("$eq","")))))
                    .Add( new BsonDocument("$or", new BsonArray()
                         .Add( new BsonDocument()
                              .Add("State", new BsonDocument("$regex", ContainsIgnoreCasePattern(state))))
                         .Add( new BsonDocument()
                              .Add("State", new BsonDocument("$eq", "")))))
                    .Add( new BsonDocument("$or", new BsonArray()
                            .Add( new BsonDocument()
                                .Add("PostCode", new BsonDocument("$regex", ContainsIgnoreCasePattern(postCode))))
                            .Add( new BsonDocument()
                                .Add("PostCode",new BsonDocument("$eq",""))))));
            }
        }

        /// <summary>
        /// Same filter as the full-street version without the StreetNumber equality clause.
        /// </summary>
        protected internal BsonDocument StreetNameCityStateZipSearchFilter(string streetName, string streetNameImportant, 
            string city, List<string> cityZipcodes, string state, string postCode)
        {
            return new BsonDocument("$and", 
                            new BsonArray()
                    .Add( new BsonDocument("$text", new BsonDocument() 
                        .Add("$search", streetName)))
                    .Add( new BsonDocument() 
                        .Add("StreetName", new BsonDocument() 
                            .Add("$regex", ContainsIgnoreCasePattern(streetNameImportant))))
                    .Add( new BsonDocument("$or", new BsonArray()
                        .Add( new BsonDocument()
                            .Add("City", new BsonDocument("$regex", ContainsIgnoreCasePattern(city))))
                        .Add( new BsonDocument()
                            .Add("City", new BsonDocument("$eq", "")))
                        .Add( CityZipcodesFilter(cityZipcodes))
                        .Add( new BsonDocument()
                            .Add("PostCode", new BsonDocument("$eq","")))))
                    .Add( new BsonDocument("$or", new BsonArray()
                         .Add( new BsonDocument()
                              .Add("State", new BsonDocument("$regex", ContainsIgnoreCasePattern(state))))
                         .Add( new BsonDocument()
                              .Add("State", new BsonDocument("$eq", "")))))
                    .Add( new BsonDocument("$or", new BsonArray()
                            .Add( new BsonDocument()
                                .Add("PostCode", new BsonDocument("$regex", ContainsIgnoreCasePattern(postCode))))
                            .Add( new BsonDocument()
                                .Add("PostCode",new BsonDocument("$eq",""))))));
        }

        /// <summary>
        /// Turns the zip list into a PostCode $in clause; an empty list gives $in [] which matches
        /// nothing, so that branch drops out of its $or, and a null list throws in the foreach.
        /// </summary>
        protected internal BsonDocument CityZipcodesFilter(List<string> cityZipcodes)
        {
            BsonArray bArray = new BsonArray();
            foreach (string zipCode in cityZipcodes)
            {
                bArray.Add(zipCode);
            }

            return new BsonDocument("PostCode", new BsonDocument("$in",bArray));
        }

        /// <summary>
        /// Street plus postcode only; with no street number it hands off to
        /// StreetNameZipSearchFilter.
        /// </summary>
        protected internal BsonDocument FullStreetZipSearchFilter(string streetNumber, string streetName, 
            string streetNameImportant, string postCode)
        {
            if (string.IsNullOrEmpty(streetNumber))
                return StreetNameZipSearchFilter(streetName, streetNameImportant, postCode);
            else
            {
                // The number must match exactly, and PostCode must contain the given code or be
                // empty.
                return new BsonDocument("$and", 
                            new BsonArray()
                    .Add( new BsonDocument("StreetNumber", new BsonDocument("$eq", streetNumber)))
                    .Add( new BsonDocument("$text", new BsonDocument() 
                        .Add("$search", streetName)))
                    .Add( new BsonDocument() 
                        .Add("StreetName", new BsonDocument() 
                            .Add("$regex", ContainsIgnoreCasePattern(streetNameImportant))))
                    .Add( new BsonDocument("$or", new BsonArray()
                            .Add( new BsonDocument()
                                .Add("PostCode", new BsonDocument("$regex", ContainsIgnoreCasePattern(postCode))))
                            .Add( new BsonDocument()
                                .Add("PostCode",new BsonDocument("$eq",""))))));
            }
                   
        }

        /// <summary>
        /// Street-name-only variant: text search, important-name regex and the postcode clause.
        /// </summary>
        protected internal BsonDocument StreetNameZipSearchFilter(string streetName, string streetNameImportant, 
            string postCode)
        {
              return new BsonDocument("$and", 
                            new BsonArray()
                    .Add( new BsonDocument("$text", new BsonDocument() 
                        .Add("$search", streetName)))
                    .Add( new BsonDocument() 
                        .Add("StreetName", new BsonDocument() 
                            .Add("$regex", ContainsIgnoreCasePattern(streetNameImportant))))                    
                    .Add( new BsonDocument("$or", new BsonArray()
                            .Add( new BsonDocument()
                                .Add("PostCode", new BsonDocument("$regex", ContainsIgnoreCasePattern(postCode))))
                            .Add( new BsonDocument()
                                .Add("PostCode",new BsonDocument("$eq",""))))));
        }

        /// <summary>
        /// Makes a case-insensitive "contains" pattern; Regex.Escape turns input metacharacters
        /// into literals.
        /// </summary>
        private static string ContainsIgnoreCasePattern(string value)
        {
            // Example: "St." gives "(?i).*St\..*"; null or empty gives "(?i).*.*", which matches
            // any string, so the clause then filters nothing.
            return string.Format("(?i).*{0}.*", value == null ? string.Empty : Regex.Escape(value));
        }

        /// <summary>
        /// Geo-Spatial Near Coordinates Filter within a polygon
        /// </summary>
        protected internal BsonDocument InMultiPolygonNearGeoCoordinateFilter(GeoMultiPolygon geoMultiPolygon, GeoCoordinate geoCoordinate,
            double distance)
        {
           // Both conditions must hold: the geometry lies inside the multipolygon and within
           // distance meters of the point, nearest first.
           return new BsonDocument("$and", 
                            new BsonArray()
                                .Add(new BsonDocument(GeoSpatialColumnName,
                                    new BsonDocument("$geoWithin",
                                    new BsonDocument("$geometry",GeoJsonHelper.AsCustomBsonDocument(geoMultiPolygon)))))
                                .Add(new BsonDocument(GeoSpatialColumnName,
                                    new BsonDocument("$near",
                                    new BsonDocument("$geometry", GeoJsonHelper.AsCustomBsonDocument(geoCoordinate))
                                        .Add("$maxDistance",distance)
                                        .Add("$minDistance",0)))));
        }

        protected internal BsonDocument IntersectsMultiPolygonFilter(GeoMultiPolygon geoMultiPolygon)
        {
            // Matches documents whose geometry shares any point with the multipolygon, not only
            // those wholly inside it.
            return new BsonDocument(GeoSpatialColumnName,
                new BsonDocument("$geoIntersects",
                new BsonDocument()
                   .Add("$geometry",GeoJsonHelper.AsCustomBsonDocument(geoMultiPolygon))));
        }
        #endregion
    }
}
