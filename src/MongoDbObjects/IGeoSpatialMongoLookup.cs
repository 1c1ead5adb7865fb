/*
 * Extends the collection lookup contract with creation of a geospatial index.
 */
namespace GeoAddressStore.MongoDbObjects
{
    public interface IGeoSpatialMongoLookup : IMongoLookup
    {
        void CreateGeoSpatialndex();

    }
}
