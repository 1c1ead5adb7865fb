/*
 * Loads parcel documents into a MongoDB collection and queries them by distance from a point, by
 * intersection with a multipolygon, or by street and zip. Loading pulls BsonDocuments from a
 * parcel provider and writes them in unordered bulk batches. Each query builds a filter through
 * base-class helpers, caps the result count with Limit, and turns every document into a
 * ParcelLocation via getParcelLocationFromBsonDocument, which in turn reads the address fields.
 * Failures are not thrown to callers: most methods report the exception message through
 * OnStatusUpdate and return whatever they had built, while the address reader returns null
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using MongoDB.Bson;
using GeoAddressStore.MongoDbObjects;
using GeoAddressStore.Addresses;
using GeoAddressStore;

namespace GeoAddressStore.Parcels
{
    public class ParcelLookupEngine : GeoSpatialMongoDbLookupEngine, IParcelLookupEngine
    {
        public override string CollectionName { get { return "Parcel"; } }
        /// <summary>
        /// The same field name is handed to the provider when loading and read back when converting
        /// documents, so stored geometry and the reader agree on where it lives.
        /// </summary>
        public override string GeoSpatialColumnName { get { return "ParcelGeography"; } }
        public ParcelLookupEngine(MongoClient client, IMongoDatabase database) : base(client, database) { }

        public void LoadParcelsFromParcelProvider(IParcelProvider ParcelProvider)
        {
            try
            {
                // A batch is written once the counter exceeds this size, so each full batch holds
                // 10001 documents: the check only passes after the 10001st insert.
                int bulkInsertSize = 10000;
                BulkWriteOptions bulkWriteOptions = new BulkWriteOptions();
                // Unordered writes let the server keep inserting the rest of a batch after one
                // document fails, instead of stopping at the first error.
                bulkWriteOptions.IsOrdered = false;
                bulkWriteOptions.BypassDocumentValidation = false;
                List<WriteModel<BsonDocument>> insertList = new List<WriteModel<BsonDocument>>();
                int insertCounter = 0;
                foreach (BsonDocument document in ParcelProvider.ParcelsAsBsonDocuments(this.GeoSpatialColumnName, false))
                {
                    insertList.Add(new InsertOneModel<BsonDocument>(document));
                    insertCounter++;
                    if (insertCounter > bulkInsertSize)
                    {
                        try
                        {
                            _collection.BulkWrite(insertList, bulkWriteOptions);
                        }
                        catch (Exception e)
                        {
                            // A failed batch is reported and then discarded below; loading
                            // continues with the next batch.
                            OnStatusUpdate(0, true, e.Message);
                        }
                        insertCounter = 0;
                        insertList.Clear();
                        // Clearing the list and forcing a collection after each batch frees the
                        // documents just written before the next batch is built.
                        GC.Collect();

                    }
                }
                // Writes the leftover partial batch; for 25000 documents that is two writes of
                // 10001 and a final write of 4998.
                if (insertList.Count > 0)
                {
                    try
                    {
                        _collection.BulkWrite(insertList, bulkWriteOptions);
                    }
                    catch (Exception e)
                    {
                        OnStatusUpdate(0, true, e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures raised by the provider's enumeration itself; batches already
                // written stay in the collection and the remaining documents are not loaded.
                OnStatusUpdate(0, true, e.Message);
            }
        }

        /// <summary>
        /// Returns at most maxRecords parcels matched by the near filter around the point, passing
        /// lng before lat to GeoCoordinate; after a failure the list holds only the parcels
        /// converted before the error, possibly none.
        /// </summary>
        public List<ParcelLocation> getParcelListNearPoint(double lat, double lng, double distanceMeters, int maxRecords)
        {
            List<ParcelLocation> parcelList = new List<ParcelLocation>();
            try
            {
                var geoCoordinateFilter = NearGeoCoordinateFilter(new GeoCoordinate(lng, lat), distanceMeters);
                var resultCursor = _collection.Find(geoCoordinateFilter).Limit(maxRecords);
                // The cursor is read lazily during the loop, so server errors that occur while
                // iterating are also caught below.
                var results = resultCursor.ToEnumerable();
                foreach (BsonDocument bsonDoc in results)
                {
                    ParcelLocation parcelLocation = getParcelLocationFromBsonDocument(bsonDoc);
                    parcelList.Add(parcelLocation);
                }
            }
            catch (Exception e)
            {
                OnStatusUpdate(0, true, e.Message);
            }
            return parcelList;
        }

        /// <summary>
        /// Returns the cursor enumeration without converting documents; it is null if building the
        /// filter or the query throws, and errors raised while the caller enumerates happen outside
        /// this catch.
        /// </summary>
        internal IEnumerable<BsonDocument> getParcelListNearPointAsBsonDocumentEnumerable(double lat, double lng, double distance, int maxRecords)
        {
            IEnumerable<BsonDocument> results = null;
            try
            {
                var geoCoordinateFilter = NearGeoCoordinateFilter(new GeoCoordinate(lng, lat), distance);
                var resultCursor = _collection.Find(geoCoordinateFilter).Limit(maxRecords);
                results = resultCursor.ToEnumerable();
            }
            catch(Exception e)
            {
                OnStatusUpdate(0, true, e.Message);
            }
            return results;
        }


        /// <summary>
        /// Same flow as the near-point query, but the filter selects parcels whose geometry
        /// intersects the given multipolygon.
        /// </summary>
        public List<ParcelLocation> getParcelListIntersectingMultiPolygon(GeoMultiPolygon geoMultiPolygon, int maxRecords)
        {
            List<ParcelLocation> parcelList = new List<ParcelLocation>();
            try
            {
                var MultiPolygonFilter = IntersectsMultiPolygonFilter(geoMultiPolygon);
                var resultCursor = _collection.Find(MultiPolygonFilter).Limit(maxRecords);
                var results = resultCursor.ToEnumerable();
                foreach (BsonDocument bsonDoc in results)
                {
                    ParcelLocation parcelLocation = getParcelLocationFromBsonDocument(bsonDoc);
                    parcelList.Add(parcelLocation);
                }
            }
            catch (Exception e)
            {
                OnStatusUpdate(0, true, e.Message);
            }
            return parcelList;
        }

        /// <summary>
        /// Finds parcels whose stored address fields match the street and zip filter and returns
        /// their addresses, each placed at an interior point of its parcel's geometry.
        /// </summary>
        public List<AddressLocation> GeocodeAddress(string streetNumber, string streetName, string streetNameImportant, string zip, int maxRecords)
        {
            List<AddressLocation> geocodedAddressesList = new List<AddressLocation>();

            try
            {
                var streetZipFilter = FullStreetZipSearchFilter(streetNumber, streetName, streetNameImportant, zip);
                var resultCursor = _collection.Find(streetZipFilter).Limit(maxRecords);
                var results = resultCursor.ToEnumerable();
                foreach (BsonDocument bsonDoc in results)
                {
                    ParcelLocation parcelLocation = getParcelLocationFromBsonDocument(bsonDoc);
                    // getParcelLocationFromBsonDocument never returns null. A document without
                    // geometry, or with an address that failed to parse, is skipped.
                    if (parcelLocation != null && parcelLocation.ParcelMultiPolygon != null && parcelLocation.parcelAddress != null)
                    {
                        // The interior coordinate overwrites any Latitude and Longitude read from
                        // the document, so the returned position always lies inside the parcel
                        // shape.
                        GeoCoordinate interiorCoord = parcelLocation.ParcelMultiPolygon.InteriorCoordinate;
                        AddressLocation addressLocation = parcelLocation.parcelAddress;
                        addressLocation.Latitude = interiorCoord.Latitude;
                        addressLocation.Longitude = interiorCoord.Longitude;
                        geocodedAddressesList.Add(addressLocation);
                    }
                }
            }
            catch (Exception e)
            {
                OnStatusUpdate(0, true, e.Message);
            }
            return geocodedAddressesList;
        }

        /// <summary>
        /// Fields missing from the document stay null; if reading one throws, the error is reported
        /// and the partly filled object is returned, so fields after the failing one, including the
        /// address, remain unset.
        /// </summary>
        internal ParcelLocation getParcelLocationFromBsonDocument(BsonDocument bsonDoc)
        {
            ParcelLocation parcelLocation = new ParcelLocation();
            try
            {
                if (bsonDoc.Names.Contains(GeoSpatialColumnName))
                {
                    var parcelGeography = bsonDoc[GeoSpatialColumnName];
                    // The cast throws when the geometry field is not a subdocument, which lands in
                    // the catch below.
                    parcelLocation.ParcelMultiPolygon = GeoJsonHelper.GeoMultiPolygonFromBsonDocument((BsonDocument)parcelGeography);
                }

                if (bsonDoc.Names.Contains("PARCEL_ID"))
                {
                    parcelLocation.Parcel_Id = bsonDoc["PARCEL_ID"].AsString;
                }

                // Null here means an address field had an unexpected BSON type, not that the
                // fields were absent.
                parcelLocation.parcelAddress = getAddressLocationFromOptimizedBsonDocument(bsonDoc);
            }
            catch (Exception e)
            {
                OnStatusUpdate(0, true, e.Message);
            }
            return parcelLocation;
        }

        /// <summary>
        /// Copies each optional address field that is present; a type mismatch anywhere, such as a
        /// PostCode stored as a number making AsString throw, drops the whole address to null, and
        /// GeocodeAddress then skips that parcel.
        /// </summary>
        private AddressLocation getAddressLocationFromOptimizedBsonDocument(BsonDocument bsonDoc)
        {
            AddressLocation addressLocation = null;
            try
            {
                addressLocation = new AddressLocation();
                if (bsonDoc.Names.Contains("StreetNumber"))
                {
                    addressLocation.StreetNumber = bsonDoc["StreetNumber"].AsString;
                }
                if (bsonDoc.Names.Contains("StreetName"))
                {
                    addressLocation.StreetName = bsonDoc["StreetName"].AsString;
                }
                if (bsonDoc.Names.Contains("Unit"))
                {
                    addressLocation.Unit = bsonDoc["Unit"].AsString;
                }
                if (bsonDoc.Names.Contains("PostCode"))
                {
                    addressLocation.PostCode = bsonDoc["PostCode"].AsString;
                }
                if (bsonDoc.Names.Contains("Latitude"))
                {
                    addressLocation.Latitude = bsonDoc["Latitude"].AsDouble;
                }
                if (bsonDoc.Names.Contains("Longitude"))
                {
                    addressLocation.Longitude = bsonDoc["Longitude"].AsDouble;
                }
            }
            catch
            {
                addressLocation = null;
            }
            return addressLocation;
        }

    }
}
