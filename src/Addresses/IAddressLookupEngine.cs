/*
 * Adds a bulk load from an address provider to the geospatial lookup contract.
 */
using GeoAddressStore.MongoDbObjects;

namespace GeoAddressStore.Addresses
{
    public interface IAddressLookupEngine : IGeoSpatialMongoLookup
    {
        void LoadAddressRecordsFromAddressProvider(IAddressProvider AddressProvider);
    }
}
