// Stand-in for part of NetTopologySuite.IO.ShapeFile, which the package registry does not serve:
// only the members that GeoAddressStore calls.
using NetTopologySuite.IO.Streams;

namespace NetTopologySuite.IO.ShapeFile.Extended
{
    /// <summary>
    /// The stream providers of one shapefile's parts. Only the .shp and .dbf parts are read; the
    /// other parts and the validate flags are accepted as the callers pass them.
    /// </summary>
    public class ShapefileStreamProviderRegistry
    {
        public IStreamProvider ShapeStream { get; }
        public IStreamProvider DataStream { get; }

        public ShapefileStreamProviderRegistry(IStreamProvider shapeStream, IStreamProvider dataStream, IStreamProvider indexStream,
            bool validateShapeProvider, bool validateDataProvider, bool validateIndexProvider,
            IStreamProvider dataEncodingStream, IStreamProvider projectionStream,
            IStreamProvider spatialIndexStream, IStreamProvider spatialIndexIndexStream)
        {
            ShapeStream = shapeStream;
            DataStream = dataStream;
        }
    }
}
