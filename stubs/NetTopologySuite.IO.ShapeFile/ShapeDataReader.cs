// Stand-in for part of NetTopologySuite.IO.ShapeFile, which the package registry does not serve:
// only the members that GeoAddressStore calls. The reading is handed on to
// NetTopologySuite.IO.Esri.Shapefile.
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using NetTopologySuite.IO.ShapeFile.Extended.Entities;
using System;
using System.Collections.Generic;
using System.IO;

namespace NetTopologySuite.IO.ShapeFile.Extended
{
    /// <summary>
    /// Reads the features of a shapefile from its .shp and .dbf parts. The parts are opened anew
    /// for each read and closed after it, so a result can be enumerated more than once.
    /// </summary>
    public class ShapeDataReader : IDisposable
    {
        private readonly Func<Stream> _openShapeStream;
        private readonly Func<Stream> _openDataStream;

        /// <summary>
        /// The .dbf part is looked for beside the .shp path, under the same name.
        /// </summary>
        public ShapeDataReader(string shapeFilePath)
        {
            _openShapeStream = () => File.OpenRead(shapeFilePath);
            _openDataStream = () => File.OpenRead(Path.ChangeExtension(shapeFilePath, ".dbf"));
        }

        public ShapeDataReader(ShapefileStreamProviderRegistry streamProviderRegistry)
        {
            _openShapeStream = streamProviderRegistry.ShapeStream.OpenRead;
            _openDataStream = streamProviderRegistry.DataStream.OpenRead;
        }

        /// <summary>
        /// The bounding box written in the shapefile's header.
        /// </summary>
        public Envelope ShapefileBounds
        {
            get
            {
                using (Stream shapeStream = _openShapeStream())
                using (Stream dataStream = _openDataStream())
                using (ShapefileReader reader = Shapefile.OpenRead(shapeStream, dataStream))
                {
                    return reader.BoundingBox;
                }
            }
        }

        /// <summary>
        /// Lazy: each enumeration reads the parts again. The features whose envelope meets the
        /// filter come out; with testGeometriesActuallyInMBR the geometry itself must meet it.
        /// </summary>
        public IEnumerable<IShapefileFeature> ReadByMBRFilter(Envelope envelope, bool testGeometriesActuallyInMBR)
        {
            ShapefileReaderOptions options = new ShapefileReaderOptions()
            {
                MbrFilter = envelope,
                MbrFilterOption = testGeometriesActuallyInMBR ? MbrFilterOption.FilterByGeometry : MbrFilterOption.FilterByExtent
            };
            using (Stream shapeStream = _openShapeStream())
            using (Stream dataStream = _openDataStream())
            {
                foreach (Feature feature in Shapefile.ReadAllFeatures(shapeStream, dataStream, options))
                {
                    yield return new ShapefileFeature(feature);
                }
            }
        }

        /// <summary>
        /// Nothing stays open between reads, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
