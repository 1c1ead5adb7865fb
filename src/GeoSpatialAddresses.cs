/*
 * Stores parcels, address points and zipcodes in one MongoDB database, loads them from streamed
 * files, and answers forward and reverse geocoding queries. The constructor creates a single
 * client and database handle and shares them with three lookup engines and with metadata and
 * error-log helpers, then subscribes to the engines' status events. Each loader wraps a stream in
 * a converter, relays its progress through DataProvider_StatusUpdate, and reports how much the
 * target collection grew. Geocode and ReverseGeocode gather candidates from the address and parcel
 * engines, pick or filter among them, then fill postcode, city and state from parcels and the
 * zipcode cache. Callers set FileItemNumber and TotalfileCount before each load so that the
 * reported progress is scaled across all files.
 */
using GeoAddressStore.Addresses;
using GeoAddressStore.Archive;
using GeoAddressStore.MongoDbObjects;
using GeoAddressStore.Parcels;
using GeoAddressStore.States;
using GeoAddressStore.Zipcodes;
using ICSharpCode.SharpZipLib.Zip;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using MongoDB.Driver.Core.Clusters;
using MongoDB.Driver.Core.Configuration;
using MongoDB.Driver.Core.Connections;
using MongoDB.Driver.Linq;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace GeoAddressStore
{
    public class GeoSpatialAddresses : IDisposable
    {

        private string _host;
        private int _port;
        private string _databaseName;
        /// <summary>
        /// The constructor applies both timeouts to the client settings, so connecting and
        /// selecting a server are each limited to two seconds.
        /// </summary>
        public const int _connectTimeoutMilliseconds=2000;
        public const int _ServerSelectionTimeoutMilliseconds=2000;
        private MongoClient _client;
        private IMongoDatabase _database;

        private ParcelLookupEngine _parcelLookupEngine;
        private AddressLookupEngine _addressLookupEngine;
        private ZipcodeLookupEngine _zipcodeLookupEngine;
        private MongoSetupMetaData _mongoSetupMetaData;
        private MongoSetupErrorLog _mongoSetupErrorLog;
        
        /// <summary>
        /// Index of the file now being loaded, counted from 1. DataProvider_StatusUpdate combines
        /// it with TotalfileCount to place one file's progress within the whole run.
        /// </summary>
        private int _fileItemNumber = 0;
        public IParcelLookupEngine ParcelLookup { get { return _parcelLookupEngine; } }
        public IAddressLookupEngine AddressLookup { get { return _addressLookupEngine; } }
        public IZipcodeLookupEngine ZipcodeLookup { get { return _zipcodeLookupEngine; } }
        public IMongoSetupMetaData MongoSetup { get { return _mongoSetupMetaData; } }

        /// <summary>
        /// Connects with host and port only. Every engine gets the same client and database, so all
        /// collections live in one database. The engine event subscriptions made here are removed
        /// again in Dispose. Any exception is rethrown to the caller.
        /// </summary>
        public GeoSpatialAddresses(string mongoDbHost, int mongoDbPort, string databaseName)
        {
             try
            {
                _host = mongoDbHost;
                _port = mongoDbPort;
                _databaseName = databaseName;

                MongoClientSettings mongoClientSettings = new MongoClientSettings();
                mongoClientSettings.ConnectTimeout = TimeSpan.FromMilliseconds(_connectTimeoutMilliseconds);
                mongoClientSettings.ServerSelectionTimeout = TimeSpan.FromMilliseconds(_ServerSelectionTimeoutMilliseconds);
                mongoClientSettings.Server = new MongoServerAddress(_host, _port);
                _client = new MongoClient(mongoClientSettings);
                
                _database = _client.GetDatabase(_databaseName);
                

                _parcelLookupEngine = new ParcelLookupEngine(_client, _database);
                _parcelLookupEngine.StatusUpdate += LookupEngine_StatusUpdate;

                _addressLookupEngine = new AddressLookupEngine(_client, _database);
                _addressLookupEngine.StatusUpdate += LookupEngine_StatusUpdate;

                _zipcodeLookupEngine = new ZipcodeLookupEngine(_client, _database);
                _zipcodeLookupEngine.StatusUpdate +=  LookupEngine_StatusUpdate;

                _mongoSetupMetaData = new MongoSetupMetaData(_client, _database);
                _mongoSetupErrorLog = new MongoSetupErrorLog(_client, _database); 

                // Geocode relies on StateLookup.getAbbreviationForState, so the state table is
                // loaded here, once for each instance constructed.
                StateLookup.Initialize();
             }
             catch (Exception ex)
            {
                throw ex;
            }
            
        }

        public int FileItemNumber
        {
            get
            {
                return _fileItemNumber;
            }

            set
            {
                _fileItemNumber = value;
            }
        }

        public int TotalfileCount
        {
            get
            {
                return _totalfileCount;
            }

            set
            {
                _totalfileCount = value;
            }
        }

        /// <summary>
        /// Engine events carrying an error are written to the setup error log, with the sender's
        /// ToString as the source. Every event, error or not, is then forwarded unchanged with the
        /// engine as sender. Unlike DataProvider_StatusUpdate, the percentage is not rescaled.
        /// </summary>
        private void LookupEngine_StatusUpdate(object sender, StatusUpdateEventArgs e)
        {
            if (e.HasError)
            {
                _mongoSetupErrorLog.RecordSetupErrorMessage(sender.ToString(), e.Message);
            }
            if (StatusUpdate != null)
            {
                StatusUpdate(sender, e);
            }
        }

       
        /// <summary>
        /// The list holds the member streams of one shapefile. The converter is named after the
        /// first item whose extension is .shp; if none has it, the name stays empty. Count is the
        /// net change in parcel documents, so 1000 before and 1250 after gives 250. If the load
        /// throws, Count is not set and the handler stays attached.
        /// </summary>
        public void LoadParcelShapeFileFromStreamList(List<ZipfileStreamItem> shapeFileStreams, ref long Count)
        {
            long initialParcelFeatureCount = _parcelLookupEngine.DocumentCount;
            string shapeFileName="";

            foreach (ZipfileStreamItem item in shapeFileStreams)
            {
                // Upper-casing the extension, which includes its dot, makes "a.shp" and "A.SHP"
                // both match.
                if (Path.GetExtension(item.FileName).ToUpper()==".SHP")
                {
                    shapeFileName = item.FileName;
                    break;
                }
            }

            ShapeFeatureStreamDataReader shapeFeatureStreamDataReader = new ShapeFeatureStreamDataReader(shapeFileStreams);
            ShapeFileBsonConverter shapeFileBsonConverter = new ShapeFileBsonConverter(shapeFileName, shapeFeatureStreamDataReader);
            shapeFileBsonConverter.StatusUpdate += DataProvider_StatusUpdate;
            _parcelLookupEngine.LoadParcelsFromParcelProvider(shapeFileBsonConverter);
            
            shapeFileBsonConverter.StatusUpdate -= DataProvider_StatusUpdate;
            long finalParcelFeatureCount = _parcelLookupEngine.DocumentCount;
            Count = (finalParcelFeatureCount - initialParcelFeatureCount);
        }

        /// <summary>
        /// Same pattern as the parcel loader, but for one CSV stream. Count is the growth of the
        /// zipcode collection across the load.
        /// </summary>
        public void LoadZipcodeCsvFileFromStream(ZipfileStreamItem zipcodeCsvFileStreamItem, ref long Count)
        {
            long initialZipcodeFeatureCount = _zipcodeLookupEngine.DocumentCount;

            ZipcodeCsvFileBsonConverter zipcodeCsvFileBsonConverter = new ZipcodeCsvFileBsonConverter(zipcodeCsvFileStreamItem.FileStream, zipcodeCsvFileStreamItem.FileName);
            zipcodeCsvFileBsonConverter.StatusUpdate += DataProvider_StatusUpdate;
            _zipcodeLookupEngine.LoadZipcodesFromZipcodeProvider(zipcodeCsvFileBsonConverter);

            zipcodeCsvFileBsonConverter.StatusUpdate -= DataProvider_StatusUpdate;
            long finalZipcodeFeatureCount = _zipcodeLookupEngine.DocumentCount;
            Count = (finalZipcodeFeatureCount - initialZipcodeFeatureCount);
        }

        /// <summary>
        /// Same pattern for one address CSV stream. Count is the growth of the address collection.
        /// </summary>
        public void LoadAddressCsvFileFromStream(ZipfileStreamItem addressCsvFileStreamItem, ref long Count)
        {
            long initialAddressFeatureCount = _addressLookupEngine.DocumentCount;

            AddressCsvFileBsonConverter addressCsvFileBsonConverter = new AddressCsvFileBsonConverter(addressCsvFileStreamItem.FileStream, addressCsvFileStreamItem.FileName);
            addressCsvFileBsonConverter.StatusUpdate += DataProvider_StatusUpdate;
            _addressLookupEngine.LoadAddressRecordsFromAddressProvider(addressCsvFileBsonConverter);

            addressCsvFileBsonConverter.StatusUpdate -= DataProvider_StatusUpdate;
            long finalAddressFeatureCount = _addressLookupEngine.DocumentCount;
            Count = (finalAddressFeatureCount - initialAddressFeatureCount);
        }

        private int _totalfileCount;
        /// <summary>
        /// Converter errors are logged and passed on with the converter's own percentage. Other
        /// events are scaled into this file's share of the whole run, with e.PercentComplete taken
        /// as the fraction of the current file. For example, TotalfileCount 4, FileItemNumber 3 and
        /// 0.5 give a share of 0.25 and a result of 2*0.25 + 0.25*0.5 = 0.625.
        /// </summary>
        private  void DataProvider_StatusUpdate(object sender, StatusUpdateEventArgs e)
        {
            if (e.HasError)
            {
                _mongoSetupErrorLog.RecordSetupErrorMessage(sender.ToString(), e.Message);
                OnStatusUpdate(e.PercentComplete, e.HasError, e.Message);
               
            }
            else
            {
                float percentCompleteOfItem = 1.0f / _totalfileCount;
                float pctComplete = ((_fileItemNumber-1) * percentCompleteOfItem)  + (percentCompleteOfItem*e.PercentComplete);
                OnStatusUpdate(pctComplete, false, e.Message);
            }
           
        }
        /// <summary>
        /// Raised with this object as sender by OnStatusUpdate, and with the engine as sender when
        /// relayed by LookupEngine_StatusUpdate.
        /// </summary>
        public event EventHandler<StatusUpdateEventArgs> StatusUpdate;


        /// <summary>
        /// Drops and recreates both the metadata and the error-log collections, which discards all
        /// earlier entries, then rebuilds their text indexes.
        /// </summary>
        public void InitializeMetaData()
        {
            _mongoSetupMetaData.DropReAddCollection();
            _mongoSetupMetaData.CreateTextIndex();

            _mongoSetupErrorLog.DropReAddCollection();
            _mongoSetupErrorLog.CreateTextIndex();
        }


        /// <summary>
        /// Returns the best address for a point, or null when nothing is found. A timeout also
        /// returns null and raises no event. Any other exception is raised as an error status, and
        /// null is returned.
        /// </summary>
        public AddressLocation ReverseGeocode(double lat, double lng)
        {
            AddressLocation addressLocationResult = null;
            // GeoCoordinate takes longitude first, so lat and lng are swapped here.
            GeoCoordinate reverseGeoCoordinate = new GeoCoordinate(lng, lat);
            try
            {
                bool hasParcelAddressResult = false;
                // The query asks for up to 4 parcels near the point, passing 150 as the engine's
                // distance limit.
                IEnumerable<BsonDocument> parcelBsonDocuments = _parcelLookupEngine.getParcelListNearPointAsBsonDocumentEnumerable(lat, lng, 150, 4);
                AddressLocation parcelAddressLocation = null;
                ParcelLocation parcelLocation = null;
                if (parcelBsonDocuments.Count() > 0)
                {
                    // Finds the first of these parcels that yields an address. It also returns
                    // that parcel, so containment and distance can be checked below.
                    hasParcelAddressResult = getAddressFromParcelsBson(parcelBsonDocuments, lat, lng, out parcelAddressLocation, out parcelLocation);
                }

                bool pointIsInParcel=false;
                if (parcelLocation != null)
                {
                    if (parcelLocation.ParcelMultiPolygon.Contains(reverseGeoCoordinate))
                    {
                        pointIsInParcel = true;
                    }
                }

                bool hasPointAddress=false;
                bool hasAddressResult = false;
                // The parcel's address is used directly only when the query point lies inside that
                // parcel's polygon. Otherwise the parcel result must compete with the nearest
                // address point.
                if (pointIsInParcel && parcelAddressLocation != null)//Parcel look up provide valid result otherwise try address lookup
                {
                    addressLocationResult = parcelAddressLocation;
                    hasAddressResult = true;
                }
                else
                {
                    AddressLocation pointAddressLocation=null;
                    // Only the single nearest address point is requested, passing 500 as the
                    // distance limit.
                    List<AddressLocation> addressLocations = _addressLookupEngine.getAddressListNearPoint(lat, lng, 500, 1);
                    if (addressLocations.Count > 0)
                    {
                        pointAddressLocation = addressLocations[0];
                        hasPointAddress = true;
                    }
                    // With only one kind of candidate, that candidate wins. With neither, the
                    // result stays null.
                    if (hasPointAddress && !hasParcelAddressResult)
                    {
                        addressLocationResult = pointAddressLocation;
                        hasAddressResult = true;
                    }
                    else if (!hasPointAddress && hasParcelAddressResult)
                    {
                        addressLocationResult = parcelAddressLocation;
                        hasAddressResult = true;
                    }
                    else if (hasPointAddress && hasParcelAddressResult)//should determine if addresspoint is close to parcel or vice versa
                    {
                        // The distance to the parcel is measured to its polygon, not to the
                        // parcel's address point. For example, an address point 0.03 km away
                        // against a polygon 0.01 km away picks the parcel. A tie goes to the
                        // address point.
                        GeoCoordinate addressGeoCoordinate = new GeoCoordinate(pointAddressLocation.Longitude, pointAddressLocation.Latitude);
                        double flatDistanceAddressPointToReverseGeoPoint = reverseGeoCoordinate.DistanceToKm(addressGeoCoordinate);
                        double flatDistanceParcelPointToReverseGeoPoint = parcelLocation.ParcelMultiPolygon.DistanceToKm(reverseGeoCoordinate);
                        if (flatDistanceAddressPointToReverseGeoPoint > flatDistanceParcelPointToReverseGeoPoint)
                        {
                            addressLocationResult = parcelAddressLocation;
                            hasAddressResult = true;
                        }
                        else
                        {
                            addressLocationResult = pointAddressLocation;
                            hasAddressResult = true;
                        }
                    }
                    else
                    {
                        hasAddressResult = false;
                    }
                }
                if (hasAddressResult)
                {
                    if (addressLocationResult != null)
                    {
                        // The result is changed in place through ref, so postcode, city and state
                        // may be filled or replaced before it is returned.
                        FixCityStateFromZip(ref addressLocationResult);
                    }
                }
            }
            catch (System.TimeoutException)
            {
            }
            catch (Exception ex)
            {
                OnStatusUpdate(0.0f, true, ex.Message);
            }


            return addressLocationResult;
        }

        /// <summary>
        /// Walks the parcels in the order the query returned them. For each parcel, it first tries
        /// the nearest address point inside that parcel's polygon, taking the parcel's postcode
        /// when the point has none. Failing that, it uses the parcel's own address if it has both a
        /// street number and a street name. It stops at the first parcel that yields a result and
        /// reports that parcel. With no match, it returns false and both outputs are null.
        /// </summary>
        private bool getAddressFromParcelsBson(IEnumerable<BsonDocument> parcelsAsBsonDocument, double lat, double lng, out AddressLocation parcelAddressLocationResult, out ParcelLocation foundParcelLocation)
        {
            bool hasParcelAddressResult = false;
            parcelAddressLocationResult = null;
            foundParcelLocation = null;
            foreach (BsonDocument doc in parcelsAsBsonDocument)
            {
                ParcelLocation parcelLocation = _parcelLookupEngine.getParcelLocationFromBsonDocument(doc);
                if (!hasParcelAddressResult)
                {
                    if (parcelLocation != null)
                    {
                        List<AddressLocation> addressLocations = _addressLookupEngine.getAddressListInMultiPolygonNearPoint(parcelLocation.ParcelMultiPolygon, lat, lng, 500, 1);
                        if (addressLocations.Count > 0)
                        {
                            parcelAddressLocationResult = addressLocations[0];
                            if (string.IsNullOrEmpty(parcelAddressLocationResult.PostCode))
                            {
                                if (parcelLocation.parcelAddress != null)
                                {
                                    if (!String.IsNullOrEmpty(parcelLocation.parcelAddress.PostCode))
                                    {
                                        parcelAddressLocationResult.PostCode = parcelLocation.parcelAddress.PostCode;
                                    }
                                }
                            }
                            foundParcelLocation = parcelLocation;
                            hasParcelAddressResult = true;
                        }
                        
                        if (!hasParcelAddressResult)//try get something from parcel itself
                        {
                            if (parcelLocation.parcelAddress != null)
                            {
                                if (!string.IsNullOrEmpty(parcelLocation.parcelAddress.StreetNumber) && !string.IsNullOrEmpty(parcelLocation.parcelAddress.StreetName))
                                {
                                    parcelAddressLocationResult = parcelLocation.parcelAddress;
                                    foundParcelLocation = parcelLocation;
                                    hasParcelAddressResult = true;
                                }
                            }
                        }
                    }
                }
                if (hasParcelAddressResult)
                {
                    break;
                }
            }
            return hasParcelAddressResult;
        }

        private void SearchAddressZipcodeFromParcel(ref AddressLocation addressLocation)
        {
            // Looks at up to 4 parcels around the address's coordinates, passing 0 as the distance
            // limit. The first non-empty parcel postcode is used. If none is found, PostCode is
            // left unchanged.
            IEnumerable<BsonDocument> parcelBsonDocuments = _parcelLookupEngine.getParcelListNearPointAsBsonDocumentEnumerable(addressLocation.Latitude, addressLocation.Longitude, 0, 4);

            if (parcelBsonDocuments.Count() > 0)
            {
                foreach (BsonDocument doc in parcelBsonDocuments)
                {
                    ParcelLocation parcelLocation = _parcelLookupEngine.getParcelLocationFromBsonDocument(doc);
                    if (parcelLocation != null && parcelLocation.parcelAddress!=null)
                    {
                        string zipcode = parcelLocation.parcelAddress.PostCode;
                        if (!string.IsNullOrEmpty(zipcode))
                        {
                            addressLocation.PostCode = zipcode;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits the street into a leading house number and the rest. For example, "123 N. Main
        /// St." becomes "123 N Main St", so the number is "123" and the street is "N Main St". If
        /// the first word is not all digits, as in "123A", the number stays empty. The database
        /// search is then skipped and an empty list is returned.
        /// </summary>
        public List<AddressLocation> Geocode(string street, string city, string state, string zip, int maxRecords)
        {
            List<AddressLocation> results = new List<AddressLocation>();
            string numberParsed="";
            string streetParsed="";
            string streetTrimmed = street.Replace(".", " ").Replace(",", " ").Replace("  ", " ").Trim();
            string streetImportantPart="";
            string stateAbbr = state;

            if (!string.IsNullOrEmpty(streetTrimmed))
            {
                string[] parsedWords = streetTrimmed.Split(' ');
                if (parsedWords[0].All(char.IsNumber))
                {
                    numberParsed = parsedWords[0];
                    streetParsed = "";
                    for (int i = 1; i < parsedWords.Length; i++)
                    {
                        streetParsed = (streetParsed + " " + parsedWords[i]).Trim();
                    }
                }
                else
                {
                    numberParsed = "";
                    // In this branch the street is the original, untrimmed input, and the
                    // important part below is also taken from the original string.
                    streetParsed = street;
                }
                streetImportantPart = AddressHelper.GetImportantPartOfAddress(street);
            }

            // Replaces the caller's state with its abbreviation before the zipcode and address
            // queries use it.
            stateAbbr = StateLookup.getAbbreviationForState(state);

           
            List<string> zipcodesForCity=new List<string>();
            if (city.Length > 0)
            {
                // Collects up to 500 zipcodes for the city and state; the address engine uses them
                // as an extra match condition.
                zipcodesForCity = _zipcodeLookupEngine.zipCodesForCityState(city, stateAbbr, 500);
            }

            if (!string.IsNullOrEmpty(numberParsed) && !string.IsNullOrEmpty(streetImportantPart))
            {                
                // An empty collection is skipped. Address-point results come before parcel results
                // in the combined list.
                if (AddressLookup.DocumentCount > 0)
                {
                    results.AddRange(_addressLookupEngine.GeocodeAddress(numberParsed, streetParsed, streetImportantPart, city, zipcodesForCity, stateAbbr, zip, maxRecords));
                }
                if (ParcelLookup.DocumentCount > 0)
                {
                    results.AddRange(_parcelLookupEngine.GeocodeAddress(numberParsed, streetParsed, streetImportantPart, zip, maxRecords));
                }
                
                // When a zip is given and there are several candidates, each one is checked
                // against its nearest parcel; it is kept if that parcel's postcode equals the zip
                // exactly. If no candidate matches, the unfiltered list is kept. The check stops
                // after maxRecords + 1 items, so maxRecords 2 checks three items.
                if (results.Count>1 && !string.IsNullOrEmpty(zip))
                {
                    int numZipMatch = 0;
                    int numItemCheck=0;
                    List<AddressLocation> geocodeResults = new List<AddressLocation>();
                    foreach(AddressLocation item in results)
                    {
                        List<ParcelLocation> pl = _parcelLookupEngine.getParcelListNearPoint(item.Latitude, item.Longitude, 1, 1);
                        if (pl.Count > 0)
                        {
                            if (pl[0].parcelAddress != null && !string.IsNullOrEmpty(pl[0].parcelAddress.PostCode))
                            {
                                if (pl[0].parcelAddress.PostCode == zip)
                                {
                                    geocodeResults.Add(item);
                                    numZipMatch++;
                                }
                            }
                        }
                        numItemCheck++;
                        if (numItemCheck > maxRecords)
                        {
                            break;
                        }
                    }
                    if (numZipMatch > 0)
                    {
                        results = geocodeResults;
                    }
                }
            }

            List<AddressLocation> newResults = new List<AddressLocation>();

            // Duplicates are removed using AddressLocation's equality, and the list is capped at
            // maxRecords. The city and state fix is applied to the object returned by Copy, and
            // that object is what goes into the result.
            foreach (AddressLocation item in results.Distinct().Take(maxRecords).ToList())
            {
                AddressLocation modifiedResult = item.Copy();
                FixCityStateFromZip(ref modifiedResult);
                newResults.Add(modifiedResult);
            }            

            return newResults;
        }

        /// <summary>
        /// The bounding box becomes a rectangle polygon and then a multipolygon for the
        /// intersection query. Any exception yields an empty list, the same as a region with no
        /// parcels.
        /// </summary>
        public List<ParcelLocation> GetParcelsInRegion(double SouthernLatitude, double WesternLongitude,   
                double NorthernLatitude, double EasternLongitude, int maxRecords)
        {
            List<ParcelLocation> parcelLocations = new List<ParcelLocation>();

            try
            {
                GeoPolygon geoPolygon = new GeoPolygon(SouthernLatitude, WesternLongitude, NorthernLatitude, EasternLongitude);

                parcelLocations = _parcelLookupEngine.getParcelListIntersectingMultiPolygon(GeoJsonHelper.AsGeoMultiPolygon(geoPolygon), maxRecords);

            }
            catch
            {
                parcelLocations = new List<ParcelLocation>();
            }

            return parcelLocations;
        }

        /// <summary>
        /// Same as GetParcelsInRegion, but for address points. Failures also yield an empty list.
        /// </summary>
        public List<AddressLocation> GetAddressesInRegion(double SouthernLatitude, double WesternLongitude,
            double NorthernLatitude, double EasternLongitude, int maxRecords)
        {
            List<AddressLocation> addressLocations = new List<AddressLocation>();

            try
            {
                GeoPolygon geoPolygon = new GeoPolygon(SouthernLatitude, WesternLongitude, NorthernLatitude, EasternLongitude);

                addressLocations = _addressLookupEngine.getAddressListIntersectingMultiPolygon(GeoJsonHelper.AsGeoMultiPolygon(geoPolygon), maxRecords);

            }
            catch
            {
                addressLocations = new List<AddressLocation>();
            }

            return addressLocations;
        }


        /// <summary>
        /// PostCode must not be null, because it is trimmed before the test. A blank or
        /// whitespace-only postcode triggers a parcel search. City and state are filled only when a
        /// non-blank postcode exists afterwards, so a whitespace-only postcode with no parcel match
        /// is left as it is.
        /// </summary>
        private void FixCityStateFromZip(ref AddressLocation addressLocation)
        {
            if (string.IsNullOrEmpty(addressLocation.PostCode.Trim()))
            {
                SearchAddressZipcodeFromParcel(ref addressLocation);
            }
            if (!string.IsNullOrEmpty(addressLocation.PostCode.Trim()))
            {
                FillMissingCityStateFromZip(ref addressLocation);
            }
        }

        /// <summary>
        /// Whenever the cached zip record has a value, it overwrites City and State, even if they
        /// were already set. Empty record fields leave the existing values in place.
        /// </summary>
        private void FillMissingCityStateFromZip(ref AddressLocation addressLocation)
        {
            ZipCityStateRecord zipCityStateRecord = _zipcodeLookupEngine.getCachedCityStateFromZip(addressLocation.PostCode);
            if (zipCityStateRecord != null)
            {
                if (!string.IsNullOrEmpty(zipCityStateRecord.City))
                {
                    addressLocation.City = zipCityStateRecord.City;
                }
                if (!string.IsNullOrEmpty(zipCityStateRecord.State))
                {
                    addressLocation.State = zipCityStateRecord.State;
                }
            }            
        }
        /// <summary>
        /// Builds the event arguments and raises StatusUpdate with this object as sender. Nothing
        /// happens when there are no subscribers.
        /// </summary>
        protected virtual void OnStatusUpdate(float percentComplete, bool hasError, string Message)
        {
            StatusUpdateEventArgs e = new StatusUpdateEventArgs() { PercentComplete = percentComplete, HasError = hasError, Message = Message };
            if (StatusUpdate != null)
            {
                StatusUpdate(this, e);
            }
        }

        /// <summary>
        /// Detaches only the three engine handlers attached in the constructor.
        /// </summary>
        public void Dispose()
        {
            _parcelLookupEngine.StatusUpdate -= LookupEngine_StatusUpdate;
            _addressLookupEngine.StatusUpdate -= LookupEngine_StatusUpdate;
            _zipcodeLookupEngine.StatusUpdate -= LookupEngine_StatusUpdate;

            
        }
    }
}
