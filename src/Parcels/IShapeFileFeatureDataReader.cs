/*
 * Returns the features of the shapefile at the given path as a sequence.
 */
using NetTopologySuite.IO.ShapeFile.Extended.Entities;
using System.Collections.Generic;

namespace GeoAddressStore.Parcels
{
    public interface IShapeFileFeatureDataReader
    {
        IEnumerable<IShapefileFeature> ReadShapeFileFeatures(string shapeFilePath);
    }
}
