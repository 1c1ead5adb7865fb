/*
 * Yields zip code records as BSON documents and exposes a status update event.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;

namespace GeoAddressStore.Zipcodes
{
    public interface IZipcodeProvider
    {
        IEnumerable<BsonDocument> ZipcodesAsBsonDocuments();

        event EventHandler<StatusUpdateEventArgs> StatusUpdate;

    }
}
