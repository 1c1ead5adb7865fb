/*
 * Adds a bulk load from a parcel provider to the geospatial lookup contract.
 */
using GeoAddressStore.MongoDbObjects;

namespace GeoAddressStore.Parcels
{
    public interface IParcelLookupEngine : IGeoSpatialMongoLookup
    {
        void LoadParcelsFromParcelProvider(IParcelProvider ParcelProvider);
    }
}
