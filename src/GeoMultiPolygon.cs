using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;

namespace GeoAddressStore
{
    /// <summary>
    /// Set of geographical coordinates that represents multiple valid polygons.
    /// </summary>
    public class GeoMultiPolygon : IGeographicSpatialEntity
    {
        /// <summary>
        /// List of coordinate sets that are taken as polygons.
        /// </summary>
        private List<GeoPolygon> _polygons;

        /// <summary>
        /// List of polygons contained in the multi-polygon.
        /// </summary>
        public List<GeoPolygon> Polygons
        {
            get
            {
                return _polygons;
            }

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GeoMultiPolygon" /> class.
        /// </summary>
        public GeoMultiPolygon()
        {
            _polygons = new List<GeoPolygon>();
        }

        /// <summary>
        /// Constructor with polygon set values.
        /// </summary>
        /// <param name="polygons"></param>
        public GeoMultiPolygon(List<GeoPolygon> polygons)
        {
            // A null argument becomes an empty list. A non-null list is kept by reference, so
            // outside changes to it show up in this multi-polygon.
            if (polygons == null)
                _polygons = new List<GeoPolygon>();
            else
                _polygons = polygons;
        }

        /// <summary>
        /// Determines if the multi-polygon contains valid polygons.
        /// </summary>
        public bool IsValid
        {
            get
            {
                bool valid = false;

                // An empty multi-polygon is invalid. One invalid polygon makes the whole set
                // invalid, and the loop keeps going without breaking.
                if (this.Polygons != null && this.Polygons.Count > 0)
                {
                    valid = true;
                    foreach (GeoPolygon polygon in this.Polygons)
                    {
                        if (!polygon.IsValid)
                            valid = false;
                    }
                }

                return valid;
            }
        }

        /// <summary>
        /// Gets the highest longitude value for the coordinates set.
        /// </summary>
        public double LongitudeMax
        {
            get
            {
                if(this._polygons.Count > 0)
                {
                    // Starting from double.MinValue means the first polygon always replaces it. An
                    // empty list never gets here because it throws first.
                    double maxValue = double.MinValue;
                    foreach(GeoPolygon polygon in this._polygons)
                    {
                        double polyMax = polygon.LongitudeMax;
                        if (polyMax > maxValue)
                            maxValue = polyMax;
                    }

                    return maxValue;
                }
                else
                {
                    throw new Exception("Cannot calculate the maximum longitude with 0 polygons.");
                }
            }
        }

        /// <summary>
        /// Gets the lowest longitude value for the coordinates set.
        /// </summary>
        public double LongitudeMin
        {
            get
            {
                if (this._polygons.Count > 0)
                {
                    double minValue = double.MaxValue;
                    foreach (GeoPolygon polygon in this._polygons)
                    {
                        double polyMin = polygon.LongitudeMin;
                        if (polyMin < minValue)
                            minValue = polyMin;
                    }

                    return minValue;
                }
                else
                {
                    throw new Exception("Cannot calculate the minimum longitude with 0 polygons.");
                }
            }
        }

        /// <summary>
        /// Gets the highest latitude value for the coordinates set.
        /// </summary>
        public double LatitudeMax
        {
            get
            {
                if (this._polygons.Count > 0)
                {
                    double maxValue = double.MinValue;
                    foreach (GeoPolygon polygon in this._polygons)
                    {
                        double polyMax = polygon.LatitudeMax;
                        if (polyMax > maxValue)
                            maxValue = polyMax;
                    }

                    return maxValue;
                }
                else
                {
                    throw new Exception("Cannot calculate the maximum latitude with 0 polygons.");
                }
            }
        }

        /// <summary>
        /// Gets the lowest latitude value for the coordinates set.
        /// </summary>
        public double LatitudeMin
        {
            get
            {
                if (this._polygons.Count > 0)
                {
                    double minValue = double.MaxValue;
                    foreach(GeoPolygon polygon in this._polygons)
                    {
                        double polyMin = polygon.LatitudeMin;
                        if (polyMin < minValue)
                            minValue = polyMin;
                    }

                    return minValue;
                }
                else
                {
                    throw new Exception("Cannot calculate the minimum latitude with 0 polygons.");
                }
            }
        }

        /// <summary>
        /// Gets the longitude value at the center of the polygon set.
        /// </summary>
        public double LongitudeCenter
        {
            get
            {
                // This is the centre of the bounding box taken over all polygons. It can fall
                // outside every polygon, for example between two islands.
                return (this.LongitudeMax + this.LongitudeMin) / 2.0;
            }
        }

        /// <summary>
        /// Gets the latitude value at the center of the polygon set.
        /// </summary>
        public double LatitudeCenter
        {
            get
            {
                return (this.LatitudeMax + this.LatitudeMin) / 2.0;
            }
        }

        /// <summary>
        /// Gets a coordinates that is within the entiy.
        /// </summary>
        public GeoCoordinate InteriorCoordinate
        {
            get
            {
                // Unlike Centroid, NTS InteriorPoint lies inside the area. It is worked out with
                // planar geometry in degrees.
                Point centerPoint = this.AsNTSMultiPolygon().InteriorPoint;

                return new GeoCoordinate(centerPoint.X, centerPoint.Y);
            }
        }

        public GeoCoordinate Centroid
        {
            get
            {
                return new GeoCoordinate(this.LongitudeCenter, this.LatitudeCenter);
            }
        }

        /// <summary>
        /// exports the multi-polygon as an NTS array of polygons.
        /// </summary>
        /// <returns></returns>
        public Polygon[] AsNTSPolygonArray()
        {
            List<Polygon> polyList = new List<Polygon>();

            foreach(GeoPolygon poly in this._polygons)
            {
                polyList.Add(poly.AsNTSPolygon());
            }

            return polyList.ToArray();
        }

        /// <summary>
        /// exports the multi-polygon as an NTS multi polygon.
        /// </summary>
        /// <returns></returns>
        public MultiPolygon AsNTSMultiPolygon()
        {
            return new MultiPolygon(this.AsNTSPolygonArray());
        }

        /// <summary>
        /// Determines if the geographic coordinate is contained within the multipolygon.
        /// </summary>
        /// <param name="geoCoordinate"></param>
        /// <returns></returns>
        public bool Contains(GeoCoordinate geoCoordinate)
        {
            // NTS Contains is false for points on a boundary.
            return this.AsNTSMultiPolygon().Contains(geoCoordinate.AsNTSPoint());
        }

        public double DistanceToKm(GeoCoordinate geoCoordinate)
        {
            // Nearest points are found in planar degree space. Only the final distance is
            // great-circle, so the pair chosen may not be the true nearest pair on the sphere.
            NetTopologySuite.Operation.Distance.DistanceOp ntsDistOp = new NetTopologySuite.Operation.Distance.DistanceOp(this.AsNTSMultiPolygon(), geoCoordinate.AsNTSPoint());
            Coordinate[] coordList = ntsDistOp.NearestPoints();

            // If NTS returns anything other than one pair, double.MaxValue is returned as an
            // "unreachable" distance, not an exception.
            if (coordList.Count() == 2)
                return GeographyMath.StraightDistanceKm(coordList[0].Y, coordList[0].X, coordList[1].Y, coordList[1].X);
            else
                return double.MaxValue;
        }

        /// <summary>
        /// Exports the multipolygon envelope as an NTS geometric object.
        /// </summary>
        /// <returns></returns>
        public NetTopologySuite.Geometries.Envelope NTSEnvelope()
        {
            // The NTS Envelope constructor takes (x1, x2, y1, y2) in any order and normalises min
            // and max itself.
            return new NetTopologySuite.Geometries.Envelope(this.LongitudeMax, this.LongitudeMin, this.LatitudeMax, this.LatitudeMin);
        }
    }   
}
