/*
 * Reads features from a shapefile and turns each polygon feature into a BsonDocument for MongoDB.
 * Each document holds the geometry under a column name the caller chooses, a parcel id, an
 * interior latitude/longitude, and street number, street name and post code taken from a fixed set
 * of attribute columns. ParcelsAsBsonDocuments is a lazy iterator. For each feature it calls
 * ShapefileFeatureToMongoDoc, which builds a GeoMultiPolygon by flattening Polygon and nested
 * MultiPolygon geometries and then filters the address fields through
 * getAddressLocationFromNamesValues. _geoSpatialColumnName and _importedCount are set per
 * enumeration and read during conversion, and progress and errors are reported through the
 * StatusUpdate event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using NetTopologySuite.IO;
using NetTopologySuite.IO.ShapeFile.Extended;
using GeoAddressStore.MongoDbObjects;
using GeoAddressStore.Addresses;

namespace GeoAddressStore.Parcels
{
    public class ShapeFileBsonConverter : IParcelProvider
    {
        string _shapeFilePath;
        string _geoSpatialColumnName;
        /// <summary>
        /// Used by ParcelsAsBsonDocuments and IsValidParcelAddressShapefile; GetBounds opens the
        /// file on its own with ShapeDataReader instead.
        /// </summary>
        IShapeFileFeatureDataReader _shapeFeatureDataReader;

        public int ImportedCount
        {
            get
            {
                return _importedCount;
            }
        }

        /// <summary>
        /// Reset whenever an enumeration of ParcelsAsBsonDocuments starts, and incremented only
        /// when the consumer resumes after a yielded document. A consumer that stops right after
        /// taking a document therefore leaves that last document uncounted.
        /// </summary>
        int _importedCount = 0;

        public ShapeFileBsonConverter(string shapeFilePath, IShapeFileFeatureDataReader shapeFeatureDataReader)
        {
            _shapeFilePath = shapeFilePath;
            _shapeFeatureDataReader = shapeFeatureDataReader;
        }

        /// <summary>
        /// Because this is an iterator, none of the body runs, not even the counter reset or
        /// storing the column name, until the caller starts enumerating the result.
        /// </summary>
        public IEnumerable<BsonDocument> ParcelsAsBsonDocuments(string geoSpatialColumnName, bool IncludeOriginalFields = false)
        {
            _importedCount = 0;
            _geoSpatialColumnName = geoSpatialColumnName;

            string shapeFileSimple = System.IO.Path.GetFileName(_shapeFilePath);
            var shapeFileFeatureEnumerable = _shapeFeatureDataReader.ReadShapeFileFeatures(_shapeFilePath);
            DateTime dtLastUpdate = DateTime.Now;
            // Count() walks the whole feature sequence once before the loop walks it again, so the
            // total is known up front for the percentage.
            int totalItemCount = shapeFileFeatureEnumerable.Count();
            // Sets the batch size for progress updates. With 95 features it is 9, so an update
            // fires after every 10 features. With fewer than 10 features it is 0, so an update
            // fires after each one. With zero features the loop never runs, so the division below
            // is never reached.
            int tenPercentCount = totalItemCount / 10;
            int itemCount = 0;
            int tmpCount = 0;
            foreach (var shapefileFeature in shapeFileFeatureEnumerable)
            {
                BsonDocument bsonDocument = null;
                // A failed conversion is reported and the feature is skipped; the enumeration
                // continues with the next feature.
                try
                {
                    bsonDocument = ShapefileFeatureToMongoDoc(shapefileFeature, IncludeOriginalFields);
                }
                catch(Exception ex)
                {
                    OnStatusUpdate(0, false, ex.ToString());
                }
                if (bsonDocument!=null)
                {
                    yield return bsonDocument;
                    _importedCount++;
                }
                tmpCount++;
                // An update fires when the batch goes past ten percent or when more than 10
                // seconds have passed since the last one. The time is only checked after a feature
                // is processed, so a single slow feature can hold back the update.
                if (tmpCount > tenPercentCount || DateTime.Now > dtLastUpdate.AddSeconds(10))
                {
                    itemCount += tmpCount;
                    tmpCount = 0;
                    // Tracing 95 features: after the first batch of 10, itemCount is 10 and the
                    // fraction is 10/95 ≈ 0.105. The value is capped at 1 in case more features
                    // are enumerated than Count() reported.
                    float thisPercentComplete = itemCount / (float)totalItemCount;
                    if (thisPercentComplete > 1f) { thisPercentComplete = 1f; }
                    OnStatusUpdate(thisPercentComplete, false, $"Loading Address Parcels: {shapeFileSimple}");
                    dtLastUpdate = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Only the first feature is checked, and all eight column names must be present. An empty
        /// shapefile makes First() throw InvalidOperationException instead of returning false.
        /// </summary>
        public bool IsValidParcelAddressShapefile()
        {
            bool ReturnValue = true;
            var shapeFileFeatureEnumerable = _shapeFeatureDataReader.ReadShapeFileFeatures(_shapeFilePath);
            var feature1 = shapeFileFeatureEnumerable.First();
            if (!feature1.Attributes.Exists("PARCEL_ID"))
            {
                ReturnValue = false;
            }
            if (!feature1.Attributes.Exists("ADDR_NUMBE"))
            {
                ReturnValue = false;
            }
            if (!feature1.Attributes.Exists("ADDR_STREE"))
            {
                ReturnValue = false;
            }
            if (!feature1.Attributes.Exists("ADDR_ST_01"))
            {
                ReturnValue = false;
            }
            if (!feature1.Attributes.Exists("ADDR_ST_02"))
            {
                ReturnValue = false;
            }
            if (!feature1.Attributes.Exists("ADDR_ST_03"))
            {
                ReturnValue = false;
            }
            if (!feature1.Attributes.Exists("SITUS_ZIP"))
            {
                ReturnValue = false;
            }
            if (!feature1.Attributes.Exists("ZIP_CODE"))
            {
                ReturnValue = false;
            }
            return ReturnValue;
        }

        /// <summary>
        /// Returns null when the merged geometry fails IsValid or when any step throws. Exceptions
        /// are reported with hasError set and only the exception message. The geometry key comes
        /// from _geoSpatialColumnName, which is only set by ParcelsAsBsonDocuments.
        /// </summary>
        BsonDocument ShapefileFeatureToMongoDoc(NetTopologySuite.IO.ShapeFile.Extended.Entities.IShapefileFeature shapefileFeature, bool IncludeOriginalFields = false)
        {
            BsonDocument ReturnValue = null;

            try
            {
                GeoMultiPolygon polygonGeometry = GetGeoMultiPolygonFromShapefileFeature(shapefileFeature);

                if (polygonGeometry.IsValid)
                {
                    BsonDocument polygonGeometryBsonDoc = polygonGeometry.AsCustomBsonDocument();

                    ReturnValue = new BsonDocument();
                    ReturnValue.Add(_geoSpatialColumnName, polygonGeometryBsonDoc);

                    string[] names = shapefileFeature.Attributes.GetNames();
                    object[] values = shapefileFeature.Attributes.GetValues();
                    string Parcel_ID = "";
                    // If the address parse fails, addrLocation is null and only the address fields
                    // are left out. PARCEL_ID is still written, as an empty string when the column
                    // is missing.
                    AddressLocation addrLocation = getAddressLocationFromNamesValues(names, values, out Parcel_ID);

                    ReturnValue.Add("PARCEL_ID", Parcel_ID);

                    GeoCoordinate interiorGeoCoordinate = polygonGeometry.InteriorCoordinate;
                    ReturnValue.Add("Latitude", interiorGeoCoordinate.Latitude);
                    ReturnValue.Add("Longitude", interiorGeoCoordinate.Longitude);
                    if (addrLocation != null)
                    {
                        // The post code is trimmed before both the emptiness check and the write,
                        // so a value made only of spaces is dropped.
                        if (addrLocation.PostCode != null && !string.IsNullOrEmpty(addrLocation.PostCode.Trim()))
                        {
                            ReturnValue.Add("PostCode", addrLocation.PostCode.Trim());
                        }
                        if (!string.IsNullOrEmpty(addrLocation.StreetNumber))
                        {
                            ReturnValue.Add("StreetNumber", addrLocation.StreetNumber);
                        }
                        string streetNameTitleCase = addrLocation.StreetNameTitleCase;
                        if (!string.IsNullOrEmpty(streetNameTitleCase))
                        {
                            ReturnValue.Add("StreetName", streetNameTitleCase);
                        }
                    }
                    // Copies the raw attribute values beside the derived ones. A non-null value
                    // that is not a string makes its cast throw, which the catch below turns into
                    // a null result for the whole feature.
                    if (IncludeOriginalFields)
                    {
                        var situs = (string)shapefileFeature.Attributes.GetOptionalValue("SITUS");
                        if (situs != null)
                        {
                            ReturnValue.Add("SITUS", situs);
                        }
                        var parcelIdOriginal = (string)shapefileFeature.Attributes.GetOptionalValue("PARCEL_ID");
                        if (parcelIdOriginal != null)
                        {
                            ReturnValue.Add("PARCEL_ID_original", parcelIdOriginal);
                        }
                        var addrNumbeOriginal = (string)shapefileFeature.Attributes.GetOptionalValue("ADDR_NUMBE");
                        if (addrNumbeOriginal != null)
                        {
                            ReturnValue.Add("ADDR_NUMBE", addrNumbeOriginal);
                        }
                        var addrStreeOriginal = (string)shapefileFeature.Attributes.GetOptionalValue("ADDR_STREE");
                        if (addrStreeOriginal != null)
                        {
                            ReturnValue.Add("ADDR_STREE", addrStreeOriginal);
                        }
                        var addrSt01Original = (string)shapefileFeature.Attributes.GetOptionalValue("ADDR_ST_01");
                        if (addrSt01Original != null)
                        {
                            ReturnValue.Add("ADDR_ST_01", addrSt01Original);
                        }
                        var addrSt02Original = (string)shapefileFeature.Attributes.GetOptionalValue("ADDR_ST_02");
                        if (addrSt02Original != null)
                        {
                            ReturnValue.Add("ADDR_ST_02", addrSt02Original);
                        }
                        var addrSt03Original = (string)shapefileFeature.Attributes.GetOptionalValue("ADDR_ST_03");
                        if (addrSt03Original != null)
                        {
                            ReturnValue.Add("ADDR_ST_03", addrSt03Original);
                        }
                        var situsZipOriginal = (string)shapefileFeature.Attributes.GetOptionalValue("SITUS_ZIP");
                        if (situsZipOriginal != null)
                        {
                            ReturnValue.Add("SITUS_ZIP", situsZipOriginal);
                        }
                        var zipCodeOriginal = (string)shapefileFeature.Attributes.GetOptionalValue("ZIP_CODE");
                        if (zipCodeOriginal != null)
                        {
                            ReturnValue.Add("ZIP_CODE", zipCodeOriginal);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnStatusUpdate(0, true, ex.Message);
            }

            return ReturnValue;
        }

        /// <summary>
        /// Only Polygon and MultiPolygon geometries give polygons; any other geometry type gives an
        /// empty GeoMultiPolygon. Null or invalid polygons are dropped one by one, so a feature can
        /// keep some of its parts.
        /// </summary>
        GeoMultiPolygon GetGeoMultiPolygonFromShapefileFeature(NetTopologySuite.IO.ShapeFile.Extended.Entities.IShapefileFeature shapefileFeature)
        {
            List<GeoPolygon> geoPolygons = new List<GeoPolygon>();
            if (shapefileFeature.Geometry.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.MultiPolygon)
            {
                var GeoPolygonList = GetGeoPolygonListFromMultiPolygon(shapefileFeature.Geometry, 0);
                foreach (var geoPolygon in GeoPolygonList)
                {
                    if (geoPolygon != null)
                    {
                        if (geoPolygon.IsValid)
                        {
                            geoPolygons.Add(geoPolygon);
                        }
                    }
                }
            }
            else if (shapefileFeature.Geometry.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.Polygon)
            {
                NetTopologySuite.Geometries.Polygon polygon = (NetTopologySuite.Geometries.Polygon)shapefileFeature.Geometry;
                GeoPolygon geoPolygon = GetGeoPolygonFromPolygon(polygon);
                if (geoPolygon != null)
                {
                    if (geoPolygon.IsValid)
                    {
                        geoPolygons.Add(geoPolygon);
                    }
                }
            }
            return new GeoMultiPolygon(geoPolygons);
        }
        /// <summary>
        /// Flattens a MultiPolygon, which NetTopologySuite derives from GeometryCollection, into a
        /// list of valid polygons. The top call uses depth 0 and nested MultiPolygons recurse while
        /// depthCount &lt; 2, so levels 0, 1 and 2 are read and a MultiPolygon found at level 2 is
        /// skipped. Members that are neither polygons nor multipolygons are ignored.
        /// </summary>
        List<GeoPolygon> GetGeoPolygonListFromMultiPolygon(NetTopologySuite.Geometries.Geometry multiPolygonGeometry, int depthCount)
        {
            List<GeoPolygon> ReturnValue = new List<GeoPolygon>();

            foreach (var geometry in ((NetTopologySuite.Geometries.GeometryCollection)multiPolygonGeometry).Geometries)
            {
                if (geometry.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.MultiPolygon)
                {
                    if (depthCount < 2)
                    {
                        var subGeoPolygonList = GetGeoPolygonListFromMultiPolygon(geometry, depthCount + 1);
                        foreach (var geoPolygon in subGeoPolygonList)
                        {
                            if (geoPolygon != null)
                            {
                                if (geoPolygon.IsValid)
                                {
                                    ReturnValue.Add(geoPolygon);
                                }
                            }
                        }
                    }
                }
                else
                if (geometry.OgcGeometryType == NetTopologySuite.Geometries.OgcGeometryType.Polygon)
                {
                    NetTopologySuite.Geometries.Polygon polygon = (NetTopologySuite.Geometries.Polygon)geometry;
                    GeoPolygon geoPolygon = GetGeoPolygonFromPolygon(polygon);
                    if (geoPolygon != null)
                    {
                        if (geoPolygon.IsValid)
                        {
                            ReturnValue.Add(geoPolygon);
                        }
                    }
                }
            }
            return ReturnValue;
        }
        /// <summary>
        /// Each interior ring becomes one hole, in the polygon's ring order.
        /// </summary>
        GeoPolygon GetGeoPolygonFromPolygon(NetTopologySuite.Geometries.Polygon polygon)
        {
            var exteriorCoordinateList = getGeoCoordinatesListFromCoordinateArray(polygon.ExteriorRing.Coordinates);
            GeoPolygon ReturnValue = new GeoPolygon(exteriorCoordinateList);

            foreach (var linearRing in polygon.Holes)
            {
                var subPointList = getGeoCoordinatesListFromCoordinateArray(linearRing.Coordinates);
                ReturnValue.Holes.Add(new GeoCoordinates(subPointList));
            }
            return ReturnValue;
        }

        List<GeoCoordinate> getGeoCoordinatesListFromCoordinateArray(NetTopologySuite.Geometries.Coordinate[] coordinateArray)
        {
            List<GeoCoordinate> ReturnValue = new List<GeoCoordinate>();
            foreach (var coordinate in coordinateArray)
            {
                // X goes into the first argument, matching the longitude-first order GeoJsonHelper
                // uses, so the shapefile's X/Y values are stored as longitude/latitude with no
                // reprojection.
                ReturnValue.Add(new GeoCoordinate(coordinate.X, coordinate.Y));
            }
            return ReturnValue;
        }

        /// <summary>
        /// Returns null if anything throws. That includes a null attribute value (ToString on null)
        /// and two column names differing only in case (duplicate Dictionary key). parcel_id keeps
        /// whatever value it had reached before the throw.
        /// </summary>
        AddressLocation getAddressLocationFromNamesValues(string[] names, object[] values, out string parcel_id)
        {
            AddressLocation ReturnValue = null;
            parcel_id = "";

            try
            {
                Dictionary<string, object> items = new Dictionary<string, object>();
                for (int i = 0; i < names.Count(); i++)
                {
                    // Matching on the lower-cased name makes the column lookup case-insensitive;
                    // columns outside these eight are ignored.
                    switch (names[i].ToLower())
                    {
                        case "parcel_id":
                        case "addr_numbe":
                        case "addr_stree":
                        case "addr_st_01":
                        case "addr_st_02":
                        case "addr_st_03":
                        case "situs_zip":
                        case "zip_code":
                            items.Add(names[i].ToLower(), values[i]);
                            break;
                    }
                }
                if (items.ContainsKey("parcel_id")) { parcel_id = items["parcel_id"].ToString(); }
                bool IsDefaultAddress = false;
                ReturnValue = new AddressLocation();
                if (items.ContainsKey("addr_numbe"))
                {
                    // A street number makes the parcel a default address at first. The checks
                    // below can revoke that, and a parcel with no ADDR_NUMBE column never
                    // qualifies.
                    IsDefaultAddress = true;
                    ReturnValue.StreetNumber = items["addr_numbe"].ToString();
                    // Street Name
                    string street = "";
                    string st_01 = "";
                    string st_02 = "";
                    string st_03 = "";
                    if (items.ContainsKey("addr_stree"))
                    {
                        street = items["addr_stree"].ToString();
                    }
                    if (items.ContainsKey("addr_st_01"))
                    {
                        st_01 = items["addr_st_01"].ToString();
                    }
                    if (items.ContainsKey("addr_st_02"))
                    {
                        st_02 = items["addr_st_02"].ToString();
                    }
                    if (items.ContainsKey("addr_st_03"))
                    {
                        st_03 = items["addr_st_03"].ToString();
                    }
                    // Joins the four parts with single spaces and trims after each join, so empty
                    // parts leave no extra spaces. For example "MAIN", "", "ST", "" gives "MAIN
                    // ST".
                    string StreetTypeAndRoad = (((street + " " + st_01).Trim() +
                        " " + st_02).Trim() +
                        " " + st_03).Trim();
                    // A street that is exactly one of these bare codes, with nothing else, is
                    // rejected.
                    switch (StreetTypeAndRoad.ToUpper())
                    {
                        case "SR":
                        case "TR":
                        case "CR":
                            IsDefaultAddress = false;
                            break;
                    }
                    if (IsDefaultAddress)
                    {
                        // Padding with spaces turns Contains into a whole-word test: "EAST SIDE
                        // RD" is rejected, while "SIDEWALK LN" is not.
                        if ((" " + StreetTypeAndRoad.ToUpper() + " ").Contains(" SIDE "))
                        {
                            IsDefaultAddress = false;
                        }
                        if (IsDefaultAddress)
                        {
                            bool IsHighway = false;
                            // Names containing the word SR or the phrase OLD RTE count as
                            // highways. A highway name is kept only if it contains one of the
                            // digits 1 to 9, so "SR 32" is kept and "OLD RTE" alone is dropped.
                            if ((" " + StreetTypeAndRoad.ToUpper() + " ").Contains(" SR ") ||
                                (" " + StreetTypeAndRoad.ToUpper() + " ").Contains(" OLD RTE "))
                            {
                                IsHighway = true;
                            }
                            if (IsHighway)
                            {
                                IsDefaultAddress = false;
                                if (StreetTypeAndRoad.Contains("1"))
                                {
                                    IsDefaultAddress = true;
                                }
                                if (StreetTypeAndRoad.Contains("2"))
                                {
                                    IsDefaultAddress = true;
                                }
                                if (StreetTypeAndRoad.Contains("3"))
                                {
                                    IsDefaultAddress = true;
                                }
                                if (StreetTypeAndRoad.Contains("4"))
                                {
                                    IsDefaultAddress = true;
                                }
                                if (StreetTypeAndRoad.Contains("5"))
                                {
                                    IsDefaultAddress = true;
                                }
                                if (StreetTypeAndRoad.Contains("6"))
                                {
                                    IsDefaultAddress = true;
                                }
                                if (StreetTypeAndRoad.Contains("7"))
                                {
                                    IsDefaultAddress = true;
                                }
                                if (StreetTypeAndRoad.Contains("8"))
                                {
                                    IsDefaultAddress = true;
                                }
                                if (StreetTypeAndRoad.Contains("9"))
                                {
                                    IsDefaultAddress = true;
                                }
                            }
                            if (IsDefaultAddress)
                            {
                                ReturnValue.StreetName = StreetTypeAndRoad;
                            }
                        }
                    }
                }
                // Clears both number and name whenever the street was rejected or the number is
                // empty, so a street number is never kept without its street.
                if (!IsDefaultAddress || string.IsNullOrEmpty(ReturnValue.StreetNumber))
                {
                    ReturnValue.StreetNumber = "";
                    ReturnValue.StreetName = "";
                }
                string situs_zip = "";
                if (items.ContainsKey("situs_zip"))
                {
                    situs_zip = items["situs_zip"].ToString();
                }
                string zip_code = "";
                if (items.ContainsKey("zip_code"))
                {
                    zip_code = items["zip_code"].ToString();
                }
                // Picks the post code. If only one of the two columns has a value, that value is
                // used. If both have values, one is used only when they are exactly equal as
                // strings, so "12345" and "12345-6789" give no post code.
                string PostCode = "";
                if (string.IsNullOrEmpty(situs_zip) && string.IsNullOrEmpty(zip_code))
                {
                    PostCode = "";
                }
                else if (!string.IsNullOrEmpty(situs_zip) && string.IsNullOrEmpty(zip_code))
                {
                    PostCode = situs_zip;
                }
                else if (string.IsNullOrEmpty(situs_zip) && !string.IsNullOrEmpty(zip_code))
                {
                    PostCode = zip_code;
                }
                else if (situs_zip == zip_code)
                {
                    PostCode = situs_zip;
                }
                else
                {
                    // Do not include PostCode because there is potential to mix wrong zipcode
                    PostCode = "";
                }
                // An empty result leaves PostCode unset, and the caller then writes no PostCode
                // field.
                if (!string.IsNullOrEmpty(PostCode))
                {
                    ReturnValue.PostCode = PostCode;
                }
            }
            catch
            {
                ReturnValue = null;
            }

            return ReturnValue;
        }

        /// <summary>
        /// Reads the bounding box from the shapefile header and passes the Y range before the X
        /// range to GeoEnvelope.
        /// </summary>
        public GeoEnvelope GetBounds()
        {
            using (var shpDataReader = new ShapeDataReader(_shapeFilePath))
            {
                var ntsBoundingBox = shpDataReader.ShapefileBounds;

                return new GeoEnvelope(ntsBoundingBox.MinY, ntsBoundingBox.MaxY, ntsBoundingBox.MinX, ntsBoundingBox.MaxX);
            }
        }

        /// <summary>
        /// Builds the event arguments and raises StatusUpdate only when there is a subscriber.
        /// Being virtual, it can be overridden to intercept every progress and error report.
        /// </summary>
        protected virtual void OnStatusUpdate(float percentComplete, bool hasError, string Message)
        {
            var e = new StatusUpdateEventArgs
            {
                PercentComplete = percentComplete,
                HasError = hasError,
                Message = Message
            };
            if (StatusUpdate != null) StatusUpdate(this, e);
        }
        public event EventHandler<StatusUpdateEventArgs> StatusUpdate;
    }
}
