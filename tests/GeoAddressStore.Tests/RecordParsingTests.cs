/*
 * Covers the parsers that need no database: state names to abbreviations, address and zip CSV rows
 * to records, and the reduction of a street line to its key words.
 */
using GeoAddressStore.Addresses;
using GeoAddressStore.States;
using GeoAddressStore.Zipcodes;
using System.Globalization;
using Xunit;

namespace GeoAddressStore.Tests
{
    public class RecordParsingTests
    {
        [Fact]
        public void StateLookupTakesNamesAndAbbreviations()
        {
            StateLookup.Initialize();

            Assert.Equal("tx", StateLookup.getAbbreviationForState("TX"));
            Assert.Equal("tx", StateLookup.getAbbreviationForState("texas"));
            Assert.Equal("va", StateLookup.getAbbreviationForState("Virginia"));
            // Results come back in lower case whatever the input case. A partial name such as
            // "hampshire" still resolves, while "Dakota", which appears in two state names, gives
            // the empty string just as an unknown name does.
            Assert.Equal("nh", StateLookup.getAbbreviationForState("hampshire"));
            Assert.Equal("", StateLookup.getAbbreviationForState("Dakota"));
            Assert.Equal("", StateLookup.getAbbreviationForState("Atlantis"));
        }

        [Fact]
        public void AddressLocationFromCsvReadsColumnsTwoToNine()
        {
            // Columns 0 and 1 are skipped. Columns 2 to 9 are longitude, latitude, number, street,
            // unit, city, state and zip, and FullAddressQuick places the unit after the street.
            AddressLocation address = AddressLocation.FromCsv("1,x,-97.5,30.25,100,Main St,Apt 2,Austin,TX,78701");

            Assert.True(address.IsValid);
            Assert.Equal(-97.5, address.Longitude);
            Assert.Equal(30.25, address.Latitude);
            Assert.Equal("100 Main St Apt 2, Austin, TX 78701", address.FullAddressQuick);
            Assert.False(AddressLocation.FromCsv("1,x,abc,30.25,100,Main St,,Austin,TX,78701").IsValid);
            Assert.False(AddressLocation.FromCsv("1,x,-97.5,30.25,100").IsValid);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture writes decimals with a comma, so this checks that "-97.5" is parsed
            // the same under any current culture. The finally block restores the culture for later
            // tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(-97.5, AddressLocation.FromCsv("1,x,-97.5,30.25,100,Main St,,Austin,TX,78701").Longitude);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ZipCityStateRecordFromCsvNeedsAllThreeColumns()
        {
            // Only the presence of each column is checked: the city is never matched against the
            // state, and it comes back in title case.
            ZipCityStateRecord record = ZipCityStateRecord.FromCsv("78701,NEW YORK,TX");

            Assert.True(record.IsValid);
            Assert.Equal("78701", record.Zip);
            Assert.Equal("New York", record.CityTitleCase);
            Assert.False(ZipCityStateRecord.FromCsv("78701,,TX").IsValid);
            Assert.False(ZipCityStateRecord.FromCsv("78701,AUSTIN").IsValid);
        }

        [Theory]
        [InlineData("123 N Main St", "Main")]
        [InlineData("123 N. Martin Luther King Blvd., SW", "Martin Luther King")]
        [InlineData("Main Street", "Main")]
        [InlineData("123", "")]
        [InlineData("123 West Ave", "")]
        public void AddressHelperKeepsTheSignificantWords(string street, string expected)
        {
            Assert.Equal(expected, AddressHelper.GetImportantPartOfAddress(street));
        }
    }
}
