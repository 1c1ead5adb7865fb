/*
 * Loads address documents from a provider into the "Address" MongoDB collection in unordered bulk
 * batches, and answers geospatial and street-address queries against that collection. Each query
 * builds a filter with an inherited helper, limits the cursor, and turns the returned documents
 * into AddressLocation objects through getAddressListFromSearchResults, which drops entries
 * without a street number or name. Coordinates are kept in the AddressCoordinate field as a
 * coordinates array of longitude then latitude. The loader and the four query methods report
 * errors through OnStatusUpdate instead of throwing, and on such an error the queries return an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MongoDB.Driver;
using MongoDB.Bson.Serialization;
using GeoAddressStore.MongoDbObjects;
using GeoAddressStore;

namespace GeoAddressStore.Addresses
{
    public class AddressLookupEngine : GeoSpatialMongoDbLookupEngine, IAddressLookupEngine
    {
        public override string CollectionName => "Address";
        public override string GeoSpatialColumnName => "AddressCoordinate";

        public AddressLookupEngine(MongoClient client, IMongoDatabase database) : base(client, database)
        {

        }

        public void LoadAddressRecordsFromAddressProvider(IAddressProvider AddressProvider)
        {
            try
            {
                int bulkInsertSize = 100000;
                BulkWriteOptions bulkWriteOptions = new BulkWriteOptions();
                // Unordered, so the server keeps inserting past a failed document, such as a
                // duplicate key, and the driver reports the failures as one exception after the
                // batch.
                bulkWriteOptions.IsOrdered = false; 
                bulkWriteOptions.BypassDocumentValidation = false;

                List<MongoDB.Driver.WriteModel<MongoDB.Bson.BsonDocument>> jobs = new List<MongoDB.Driver.WriteModel<MongoDB.Bson.BsonDocument>>();
                int count = 0;
                foreach (var addressBson in AddressProvider.AddressRecordsAsBsonDocuments(GeoSpatialColumnName))
                {
                    jobs.Add(new InsertOneModel<MongoDB.Bson.BsonDocument>(addressBson));
                    count++;
                    // The test is "greater than", so each batch holds bulkInsertSize + 1 documents,
                    // e.g. 100001.
                    if (count > bulkInsertSize)
                    {
                        try
                        {
                            // A failed batch is reported and skipped, and loading goes on with the
                            // next one; any documents the server already inserted from it stay in
                            // place.
                            this._collection.BulkWrite(jobs, bulkWriteOptions);
                        }
                        catch (Exception ex)
                        {
                            OnStatusUpdate(0, true, ex.Message);
                        }
                        count = 0;
                        jobs.Clear();
                        // Forces a collection right after the batch list is emptied, so the memory
                        // held by the written documents is reclaimed before the next batch fills.
                        GC.Collect();
                    }
                }
                // Writes the final partial batch: 250,003 documents give two full batches of
                // 100,001 and a last one of 50,001 here.
                if (jobs.Count > 0)
                {
                    try
                    {
                        this._collection.BulkWrite(jobs, bulkWriteOptions);
                    }
                    catch (Exception ex)
                    {
                        OnStatusUpdate(0, true, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the provider's enumeration itself throws; documents already
                // gathered into jobs but not yet written are dropped.
                OnStatusUpdate(0, true, ex.Message);
            }
        }


        public List<AddressLocation> getAddressListInMultiPolygonNearPoint(GeoMultiPolygon geoMultiPolygon, double lat, double lng, double distanceMeters, int maxRecords)
        {
            List<AddressLocation> Addresses = new List<AddressLocation>();
            try
            {
                // The method takes lat before lng, but GeoCoordinate takes longitude first.
                var filter = InMultiPolygonNearGeoCoordinateFilter(geoMultiPolygon, new GeoCoordinate(lng, lat), distanceMeters);

                // Limit applies before the street-number check, so fewer than maxRecords addresses
                // can come back; to MongoDB, a limit of 0 means no limit.
                var resultFind = _collection.Find(filter).Limit(maxRecords);
                var result = resultFind.ToEnumerable();

                Addresses = getAddressListFromSearchResults(result);                  
            }
            catch(Exception ex)
            {
                OnStatusUpdate(0, true, ex.Message);
            }
            return Addresses;
        }

        public List<AddressLocation> getAddressListIntersectingMultiPolygon(GeoMultiPolygon geoMultiPolygon, int maxRecords)
        {
            List<AddressLocation> Addresses = new List<AddressLocation>();
            try
            {
                var filter = IntersectsMultiPolygonFilter(geoMultiPolygon);

                var resultFind = _collection.Find(filter).Limit(maxRecords);
                var result = resultFind.ToEnumerable();

                Addresses = getAddressListFromSearchResults(result);
            }
            catch (Exception ex)
            {
                OnStatusUpdate(0, true, ex.Message);
            }
            return Addresses;

        }
        public List<AddressLocation> getAddressListNearPoint(double lat, double lng, double maxDistanceMeters, int maxRecords)
        {
            List<AddressLocation> Addresses = new List<AddressLocation>();
            try
            {
                var filter = NearGeoCoordinateFilter(new GeoCoordinate(lng, lat), maxDistanceMeters);

                var resultFind = _collection.Find(filter).Limit(maxRecords);
                var result = resultFind.ToEnumerable();

                Addresses = getAddressListFromSearchResults(result);

            }
            catch (Exception ex)
            {
                OnStatusUpdate(0, true, ex.Message);
            }
            return Addresses;
        }

        /// <summary>
        /// Maps each document and keeps only those with both a street number and a street name;
        /// anything thrown while reading the cursor or mapping reaches the caller, which for the
        /// query methods becomes an empty result.
        /// </summary>
        public List<AddressLocation> getAddressListFromSearchResults(IEnumerable<MongoDB.Bson.BsonDocument> bsonDocEnum)
        {
            List<AddressLocation> Addresses = new List<AddressLocation>();
            foreach (MongoDB.Bson.BsonDocument doc in bsonDocEnum)
            {
                var Address = getAddressLocationFromBsonDocument(doc);
                if (!string.IsNullOrEmpty(Address.StreetNumber) && !string.IsNullOrEmpty(Address.StreetName))
                {
                    Addresses.Add(Address);
                }
            }
            return Addresses;
        }
        /// <summary>
        /// Matches on street number, name, city, state and zip through
        /// FullStreetCityStateZipSearchFilter, then limits and maps the results the same way as the
        /// spatial queries; on failure the reported error leaves an empty list.
        /// </summary>
        public List<AddressLocation> GeocodeAddress(string streetNumber, string streetName, string streetNameImportant, string city, List<string> cityZipcodes, string state, string zip, int maxRecords)
        {
            List<AddressLocation> Addresses = new List<AddressLocation>();
            try
            {
                var filter = FullStreetCityStateZipSearchFilter(streetNumber, streetName, streetNameImportant, city, cityZipcodes, state, zip);
                var resultFind = _collection.Find(filter).Limit(maxRecords);
                var result = resultFind.ToEnumerable();

                List<AddressLocation> AddressesFound = getAddressListFromSearchResults(result);
                foreach(AddressLocation Address in AddressesFound)
                {
                    Addresses.Add(Address);
                }
   
            }
            catch (Exception ex)
            {
                OnStatusUpdate(0, true, ex.Message);
            }
            return Addresses;
        }     
        /// <summary>
        /// Fields missing from the document keep AddressLocation's defaults: empty strings, and 0
        /// for both coordinates when the geospatial field is absent. Coordinates are read as array
        /// elements 0 then 1, longitude then latitude; AsDouble and AsString throw
        /// InvalidCastException when a stored value has another BSON type, such as an integer
        /// coordinate.
        /// </summary>
        public AddressLocation getAddressLocationFromBsonDocument(MongoDB.Bson.BsonDocument bsonDoc)
        {
            AddressLocation Address = new AddressLocation();
            if(bsonDoc.Names.Contains(this.GeoSpatialColumnName))
            {
                var geoSpatial = bsonDoc[GeoSpatialColumnName];
                Address.Longitude = geoSpatial["coordinates"][0].AsDouble;
                Address.Latitude = geoSpatial["coordinates"][1].AsDouble;
            }
            if (bsonDoc.Names.Contains("StreetNumber"))
            {
                Address.StreetNumber = bsonDoc["StreetNumber"].AsString;
            }
            if (bsonDoc.Names.Contains("StreetName"))
            {
                Address.StreetName = bsonDoc["StreetName"].AsString;
            }
            if (bsonDoc.Names.Contains("Unit"))
            {
                Address.Unit = bsonDoc["Unit"].AsString;
            }
            if (bsonDoc.Names.Contains("City"))
            {
                Address.City = bsonDoc["City"].AsString;
            }
            if (bsonDoc.Names.Contains("State"))
            {
                Address.State = bsonDoc["State"].AsString;
            }
            if (bsonDoc.Names.Contains("PostCode"))
            {
                Address.PostCode = bsonDoc["PostCode"].AsString;
            }
            return Address;
        }
    }
}
