/*
 * Yields parcels as BSON documents with geometry under the given field, optionally keeping the
 * source fields, checks its shapefile, and raises status events.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;

namespace GeoAddressStore.Parcels
{
    public interface IParcelProvider
    {
        IEnumerable<BsonDocument> ParcelsAsBsonDocuments(string geoSpatialColumnName, bool IncludeOriginalFields = false);
        bool IsValidParcelAddressShapefile();

        event EventHandler<StatusUpdateEventArgs> StatusUpdate;
    }
}
