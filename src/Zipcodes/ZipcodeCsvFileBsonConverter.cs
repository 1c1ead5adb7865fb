/*
 * Reads zip, city and state CSV lines from a file path or an open stream into records, drops
 * invalid ones, and yields each record as a BsonDocument for MongoDB. The records are parsed once
 * and cached, and the yielding iterator raises progress events as it goes. ZipCityStateRecord does
 * the parsing and title casing, and the converter handles reading, caching, conversion and
 * progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using MongoDB.Bson;
using System.IO;

namespace GeoAddressStore.Zipcodes
{
    public class ZipCityStateRecord
    {
        public string Zip { get; set; }
        public string City { get; set; }
        public string State { get; set; }

        /// <summary>
        /// Defaults to true; only FromCsv sets it to false.
        /// </summary>
        public bool IsValid { get; set; } = true;

        public string CityTitleCase
        {
            get
            {
                //mixed cse is better for UI
                System.Globalization.TextInfo textInfo = new System.Globalization.CultureInfo("en-US", false).TextInfo;
                // Lowercases first so that ToTitleCase also rewrites all-caps names: "BEAUFORT"
                // becomes "Beaufort" and "MC DONALD" becomes "Mc Donald". A null City throws here.
                return textInfo.ToTitleCase(this.City.ToLower());
            }
        }


        /// <summary>
        /// Splits on bare commas with no quote handling or trimming. "29929,Beaufort,SC" is valid.
        /// "29929,,SC" is invalid because City is empty. Fewer than three fields or a null line
        /// throw inside the try and mark the record invalid, and columns past the third are
        /// ignored.
        /// </summary>
        public static ZipCityStateRecord FromCsv(string csvLine)
        {
            ZipCityStateRecord newZipRecord = new ZipCityStateRecord();
            try
            {
                string[] values = csvLine.Split(',');
                newZipRecord.Zip = values[0];
                newZipRecord.City = values[1];
                newZipRecord.State = values[2];

                if (string.IsNullOrEmpty(newZipRecord.Zip) || string.IsNullOrEmpty(newZipRecord.City) || string.IsNullOrEmpty(newZipRecord.State))
                {
                    newZipRecord.IsValid = false;
                }
            }
            catch
            {
                newZipRecord.IsValid = false;
            }
            return newZipRecord;
        }
    }

    public class ZipcodeCsvFileBsonConverter : IZipcodeProvider
    {
        #region Properties
        public event EventHandler<StatusUpdateEventArgs> StatusUpdate;

        private string _csvZipcodePath;
        private Stream _csvStream;
        public int ImportedCount
        {
            get
            {
                return this._importedCount;
            }
        }
        private int _importedCount = 0;
        private bool _isFromStream = false;
        private List<ZipCityStateRecord> _zipList = null;
        #endregion

        public ZipcodeCsvFileBsonConverter(string csvZipcodePath)
        {
            _csvZipcodePath = csvZipcodePath;
        }
        /// <summary>
        /// In this mode the file name is used only as the label in progress messages.
        /// </summary>
        public ZipcodeCsvFileBsonConverter(Stream csvStream, string csvFileName)
        {
            _isFromStream = true;
            _csvZipcodePath = csvFileName;
            _csvStream = csvStream;
        }

        /// <summary>
        /// Lazy iterator: records are read once and cached in _zipList, and ImportedCount is only
        /// final after enumeration ends.
        /// </summary>
        public IEnumerable<BsonDocument> ZipcodesAsBsonDocuments()
        {
            // Runs when enumeration starts, not at the call. A second enumeration restarts the
            // count and reuses the cached list.
            _importedCount = 0;
            string ZipPathSimple = "";
            if (_isFromStream)
            {
                ZipPathSimple = _csvZipcodePath;
                // The stream can be read only once, so caching the list is what lets a second
                // enumeration work.
                if (_zipList == null) _zipList = ZipcodesFromStream();
            }
            else
            {
                ZipPathSimple = System.IO.Path.GetFileName(_csvZipcodePath);
                if (_zipList == null) _zipList = System.IO.File.ReadAllLines(_csvZipcodePath)
                                                      .Skip(1)//skip header.
                                                      .Select(v => ZipCityStateRecord.FromCsv(v))
                                                      .Where(x => x.IsValid)
                                                      .ToList();//the material we need
            }


            //update status every 10 secs, or on 10% increments
            DateTime dtLastUpdate = System.DateTime.Now;

            int totalItemCount = _zipList.Count();
            // Integer division: 95 records give 9, so an update fires once tmpCount exceeds 9,
            // which is every 10 records. With fewer than 10 records the threshold is 0 and every
            // record triggers an update. An empty list never enters the loop, so no division by
            // zero occurs.
            var tenPercentCount = totalItemCount / 10;
            int itemCount = 0;
            int tmpCount = 0;
            foreach (var zipCode in _zipList)
            {
                BsonDocument zipItem = null;

                try
                {
                    zipItem = ZipcodeToMongoDoc(zipCode);
                }
                catch
                {

                }
                if (zipItem != null)
                {
                    yield return zipItem;
                    // Runs only when the consumer asks for the next item, so the count includes
                    // the final document only after enumeration finishes.
                    _importedCount++;
                }

                //progress bar
                tmpCount++;
                if (tmpCount > tenPercentCount || (System.DateTime.Now > dtLastUpdate.AddSeconds(10)))
                {
                    itemCount += tmpCount;
                    tmpCount = 0;
                    // A fraction between 0 and 1. With 95 records the first update reports 10/95,
                    // about 0.105. The last batch may not trigger an update, so 1.0 is not
                    // guaranteed.
                    float thisPercentComplete = ((float)itemCount / totalItemCount);
                    this.OnStatusUpdate(thisPercentComplete, false, string.Format("Loading Zipcode Records: {0}", ZipPathSimple));
                    dtLastUpdate = System.DateTime.Now;
                }
            }
        }

        /// <summary>
        /// The first line is treated as a header and dropped. Disposing the StreamReader also
        /// closes the supplied stream.
        /// </summary>
        private List<ZipCityStateRecord> ZipcodesFromStream()
        {
            //here is where it gets tricky
            var zipList = new List<ZipCityStateRecord>();
            bool isFirst = true;

            using (StreamReader reader = new StreamReader(this._csvStream))
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    if (!isFirst)
                    {
                        var newItem = ZipCityStateRecord.FromCsv(line);
                        if (newItem.IsValid) zipList.Add(newItem);
                    }
                    isFirst = false;
                }
            }
            return zipList;
        }

        /// <summary>
        /// Writes the fields in the order City, State, Zip, copying the values as parsed without
        /// any case changes.
        /// </summary>
        private BsonDocument ZipcodeToMongoDoc(ZipCityStateRecord zipCode)
        {
            BsonDocument newItem = new BsonDocument();
            newItem.Add("City", zipCode.City);
            newItem.Add("State", zipCode.State);
            newItem.Add("Zip", zipCode.Zip);

            return newItem;
        }
        #region StatusUpdates
        /// <summary>
        /// With no subscribers, the event args are built and then discarded.
        /// </summary>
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
