/*
 * Reads every feature of a shapefile on disk by filtering with the file's own bounding box,
 * keeping the reader so Dispose can release it.
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.ShapeFile.Extended;
using NetTopologySuite.IO.ShapeFile.Extended.Entities;
using System.Collections.Generic;

namespace GeoAddressStore.Parcels
{
    public class ShapeFeatureDataReader : IShapeFileFeatureDataReader
    {
        /// <summary>
        /// Holds only the most recent reader; Dispose releases that one.
        /// </summary>
        ShapeDataReader _shapeDataReader = null;
        public IEnumerable<IShapefileFeature> ReadShapeFileFeatures(string shapeFilePath)
        {
            _shapeDataReader = new ShapeDataReader(shapeFilePath);
            Envelope envelope = _shapeDataReader.ShapefileBounds;

            return _shapeDataReader.ReadByMBRFilter(envelope, false);
        }

        public void Dispose()
        {
            if(_shapeDataReader != null)
            {
                _shapeDataReader.Dispose();
            }
        }
    }
}
