/*
 * Yields address records as BSON documents, with coordinates under the given field name, and
 * raises status events.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;

namespace GeoAddressStore.Addresses
{
    public interface IAddressProvider
    {
        IEnumerable<BsonDocument> AddressRecordsAsBsonDocuments(string geoSpatialColumnName);

        event EventHandler<StatusUpdateEventArgs> StatusUpdate;

    }
}
