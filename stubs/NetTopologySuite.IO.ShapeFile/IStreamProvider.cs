// Stand-in for part of NetTopologySuite.IO.ShapeFile, which the package registry does not serve:
// only the members that GeoAddressStore calls.
using System.IO;

namespace NetTopologySuite.IO.Streams
{
    /// <summary>
    /// Hands out a readable stream of one shapefile part each time it is asked.
    /// </summary>
    public interface IStreamProvider
    {
        Stream OpenRead();
    }
}
