/*
 * Tracks imported files with their time and document count, and checks a path against them.
 */
using System;

namespace GeoAddressStore.MongoDbObjects
{
    public interface IMongoSetupMetaData
    {
        void RecordImportedFile(string folder, string fileName, DateTime timeStamp, long count);
        bool IsFileImported(string FilePath);
    }
}
