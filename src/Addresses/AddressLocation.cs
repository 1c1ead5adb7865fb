/*
 * Holds one address with its longitude and latitude, builds it from a comma-separated line, and
 * formats it as a single line of text. The title-case properties are computed again on each read,
 * and a failed CSV parse is signalled through IsValid rather than by an exception.
 */
using System;
using NetTopologySuite.Geometries;

using GeoAddressStore;
using System.Globalization;

namespace GeoAddressStore.Addresses
{
    public class AddressLocation
    {
        public double Longitude { get; set; }

        public double Latitude { get; set; }

        public string StreetNumber { get; set; } = "";
        public string StreetName { get; set; } = "";
        /// <summary>
        /// Lower-casing first matters because ToTitleCase leaves all-capital words as they are;
        /// with it, "MAIN ST" becomes "Main St". The false argument ignores any user overrides of
        /// the en-US culture.
        /// </summary>
        public string StreetNameTitleCase { 
            get { 
                TextInfo myTI = new CultureInfo("en-US", false).TextInfo; return myTI.ToTitleCase(StreetName.ToLower()); 
            } 
        }
        public string Unit { get; set; } = "";
        public string City { get; set; } = "";
        public string CityTitleCase { 
            get { 
                TextInfo myTI = new CultureInfo("en-US", false).TextInfo; return myTI.ToTitleCase(City.ToLower()); 
            } }
        public string State { get; set; } = "";
        public string PostCode { get; set; } = "";
        /// <summary>
        /// FromCsv never sets this, so every parsed address keeps the default.
        /// </summary>
        public string Country { get; set; } = "UnitedStates";

        /// <summary>
        /// An empty unit or city is dropped along with its separator, but state and post code are
        /// always written: 12, "Oak St", "Apt 2", "Reno", "NV", "89501" gives "12 Oak St Apt 2,
        /// Reno, NV 89501", and with no unit or city it gives "12 Oak St, NV 89501".
        /// </summary>
        public string FullAddressQuick
        {
            get
            {
                string city = "";
                string unit = "";
                if (!string.IsNullOrEmpty(Unit)) { unit = " " + Unit; }
                if (!string.IsNullOrEmpty(City)) { city = ", " + City; }
                return $"{StreetNumber} {StreetName}{unit}{city}, {State} {PostCode}";
            }
        }
        public bool IsValid { get; set; } = true;
        /// <summary>
        /// Columns 0 and 1 are skipped; columns 2 and 3 are longitude then latitude, read with a
        /// dot as the decimal separator whatever the machine's culture. A short line
        /// or a number that fails to parse is caught, and the address comes back with IsValid false
        /// and whatever fields were set before the failure.
        /// </summary>
        public static AddressLocation FromCsv(string csvLine)
        {
            AddressLocation Address = new AddressLocation();

            try
            {
                // Split breaks at every comma, quoted or not; columns 4 to 9 hold street number,
                // street name, unit, city, state and post code in that order.
                string[] values = csvLine.Split(',');

                double lng = Convert.ToDouble(values[2], CultureInfo.InvariantCulture);
                double lat = Convert.ToDouble(values[3], CultureInfo.InvariantCulture);

                // Both coordinates are assigned only after both have parsed, so a bad latitude
                // leaves longitude and latitude at 0.
                Address.Longitude = lng;
                Address.Latitude = lat;

                Address.StreetNumber = values[4];
                Address.StreetName = values[5];
                Address.Unit = values[6];
                Address.City = values[7];
                Address.State = values[8];
                Address.PostCode = values[9];

            }
            catch
            {
                Address.IsValid = false;
            }
            return Address;
        }

        /// <summary>
        /// The new instance takes the two coordinates and the six address strings from this one, so
        /// later edits to either object leave the other unchanged.
        /// </summary>
        public AddressLocation Copy()
        {
            return new AddressLocation()
            {
                Longitude = Longitude
                ,
                Latitude = Latitude
                ,
                StreetNumber = StreetNumber
                ,
                StreetName = StreetName
                ,
                Unit = Unit
                ,
                City = City
                ,
                State = State
                ,
                PostCode = PostCode
            };
        }


    }
}
