// Stand-in for part of NetTopologySuite.IO.ShapeFile, which the package registry does not serve:
// only the members that GeoAddressStore calls.
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;

namespace NetTopologySuite.IO.ShapeFile.Extended.Entities
{
    /// <summary>
    /// One shapefile record: its shape and its attribute row.
    /// </summary>
    public interface IShapefileFeature
    {
        Geometry Geometry { get; }
        IAttributesTable Attributes { get; }
    }

    internal class ShapefileFeature : IShapefileFeature
    {
        private readonly IFeature _feature;

        internal ShapefileFeature(IFeature feature)
        {
            _feature = feature;
        }

        public Geometry Geometry { get { return _feature.Geometry; } }
        public IAttributesTable Attributes { get { return _feature.Attributes; } }
    }
}
