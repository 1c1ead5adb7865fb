/*
 * Common collection contract: drop and recreate the collection, count its documents, and build a
 * text index.
 */
namespace GeoAddressStore.MongoDbObjects
{
    public interface IMongoLookup
    {
        void DropReAddCollection();

        long DocumentCount { get; }
        void CreateTextIndex();
    }
}
