using System;
using System.Collections.Generic;
using System.IO;
using MongoDB.Bson;
using GeoAddressStore.MongoDbObjects;

namespace GeoAddressStore.Addresses
{
    /// <summary>
    /// Turns an address CSV stream into documents for the address collection: the header is
    /// skipped, rows are read by AddressLocation.FromCsv and invalid rows are dropped.
    /// </summary>
    public class AddressCsvFileBsonConverter : IAddressProvider
    {
        #region Properties
        public event EventHandler<StatusUpdateEventArgs> StatusUpdate;

        private string _csvFileName;
        private Stream _csvStream;
        private List<AddressLocation> _addressList = null;
        #endregion

        public AddressCsvFileBsonConverter(Stream csvStream, string csvFileName)
        {
            _csvFileName = csvFileName;
            _csvStream = csvStream;
        }

        /// <summary>
        /// Lazy iterator: the stream is read once, on the first enumeration, and the records are
        /// cached. Each document holds the point under geoSpatialColumnName.
        /// </summary>
        public IEnumerable<BsonDocument> AddressRecordsAsBsonDocuments(string geoSpatialColumnName)
        {
            if (_addressList == null) _addressList = AddressesFromStream();

            //update status every 10 secs, or on 10% increments
            DateTime dtLastUpdate = System.DateTime.Now;
            int totalItemCount = _addressList.Count;
            var tenPercentCount = totalItemCount / 10;
            int itemCount = 0;
            int tmpCount = 0;
            foreach (var address in _addressList)
            {
                yield return AddressToMongoDoc(address, geoSpatialColumnName);

                //progress bar
                tmpCount++;
                if (tmpCount > tenPercentCount || (System.DateTime.Now > dtLastUpdate.AddSeconds(10)))
                {
                    itemCount += tmpCount;
                    tmpCount = 0;
                    float thisPercentComplete = ((float)itemCount / totalItemCount);
                    this.OnStatusUpdate(thisPercentComplete, false, string.Format("Loading Address Records: {0}", _csvFileName));
                    dtLastUpdate = System.DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Skips the first line as a header; disposing the reader also closes the supplied stream.
        /// </summary>
        private List<AddressLocation> AddressesFromStream()
        {
            var addressList = new List<AddressLocation>();
            bool isFirst = true;

            using (StreamReader reader = new StreamReader(this._csvStream))
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    if (!isFirst)
                    {
                        var newItem = AddressLocation.FromCsv(line);
                        if (newItem.IsValid) addressList.Add(newItem);
                    }
                    isFirst = false;
                }
            }
            return addressList;
        }

        /// <summary>
        /// The fields that AddressLookupEngine.getAddressLocationFromBsonDocument reads back.
        /// </summary>
        private BsonDocument AddressToMongoDoc(AddressLocation address, string geoSpatialColumnName)
        {
            BsonDocument newItem = new BsonDocument();
            newItem.Add(geoSpatialColumnName, new GeoCoordinate(address.Longitude, address.Latitude).AsCustomBsonDocument());
            newItem.Add("StreetNumber", address.StreetNumber);
            newItem.Add("StreetName", address.StreetName);
            newItem.Add("Unit", address.Unit);
            newItem.Add("City", address.City);
            newItem.Add("State", address.State);
            newItem.Add("PostCode", address.PostCode);

            return newItem;
        }

        #region StatusUpdates
        public virtual void OnStatusUpdate(float percentComplete, bool hasError, string Message)
        {
            StatusUpdateEventArgs updateEventArgs = new StatusUpdateEventArgs { PercentComplete = percentComplete, HasError = hasError, Message = Message };
            if (this.StatusUpdate != null)
            {
                this.StatusUpdate(this, updateEventArgs);
            }
        }
        #endregion
    }
}
