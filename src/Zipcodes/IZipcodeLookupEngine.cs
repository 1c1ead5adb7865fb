/*
 * Zip code collection contract: bulk load from a provider, and list up to MaxRecords zip codes for
 * a city and state.
 */
using System;
using System.Collections.Generic;
using GeoAddressStore.MongoDbObjects;

namespace GeoAddressStore.Zipcodes
{
    public interface IZipcodeLookupEngine : IMongoLookup
    {
        void LoadZipcodesFromZipcodeProvider(IZipcodeProvider ZipcodeProvider);
        List<String> zipCodesForCityState(string city, string state, int MaxRecords);
    }
}
