/*
 * Models a polygon over longitude/latitude coordinates as one exterior ring plus optional hole
 * rings, and answers geometric questions about it. The bounding-box values and the center come
 * straight from the exterior ring's extremes. Containment, the interior point and distance each
 * rebuild a NetTopologySuite polygon from the rings through AsNTSPolygon on every call.
 * Coordinates are built as (longitude, latitude), matching NTS's X and Y.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GeoAddressStore
{
    public class GeoPolygon : IGeographicSpatialEntity
    {
        //holes
        public List<GeoCoordinates> Holes { get; set; } = new List<GeoCoordinates>();

        //outer edge
        private GeoCoordinates _exteriorGeoCoordinates = new GeoCoordinates();
        public GeoCoordinates ExteriorGeoCoordinates { get { return _exteriorGeoCoordinates; } }

        #region Constructors
        /// <summary>
        /// Builds a closed box ring running southwest, northwest, northeast, southeast and back to
        /// southwest. For example, south 10, west 20, north 11, east 21 gives (20,10), (20,11),
        /// (21,11), (21,10), (20,10); the repeated first point is what closes the ring.
        /// </summary>
        public GeoPolygon(double SouthernLatitude, double WesternLongitude, double NorthernLatitude, double EasternLongitude)
        {
            _exteriorGeoCoordinates = new GeoCoordinates();
            _exteriorGeoCoordinates.Add(new GeoCoordinate(WesternLongitude, SouthernLatitude));
            _exteriorGeoCoordinates.Add(new GeoCoordinate(WesternLongitude, NorthernLatitude));
            _exteriorGeoCoordinates.Add(new GeoCoordinate(EasternLongitude, NorthernLatitude));
            _exteriorGeoCoordinates.Add(new GeoCoordinate(EasternLongitude, SouthernLatitude));

            //close
            _exteriorGeoCoordinates.Add(new GeoCoordinate(WesternLongitude, SouthernLatitude));
        }

        public GeoPolygon(List<GeoCoordinate> geoCoordinateList)
        {
            // A null list keeps the empty ring from the field initializer instead of throwing; the
            // other constructors treat null arguments the same way.
            if (geoCoordinateList != null) this._exteriorGeoCoordinates = new GeoCoordinates(geoCoordinateList);
        }
        public GeoPolygon(GeoCoordinates exteriorCoordinates, List<GeoCoordinates> holes)
        {
            if (exteriorCoordinates != null) this._exteriorGeoCoordinates = new GeoCoordinates(exteriorCoordinates);
            // The caller's list object itself becomes Holes, so later changes the caller makes to
            // that list show up in this polygon.
            if (holes != null) Holes = holes;
        }
        public GeoPolygon(GeoCoordinates geoCoordinates)
        {
            // Stores the passed ring object itself rather than wrapping it, so later changes to it
            // by the caller affect this polygon.
            if (geoCoordinates != null) this._exteriorGeoCoordinates = geoCoordinates;
        }
        #endregion

        /// <summary>
        /// True only when the exterior ring is valid and every hole is valid. With an empty Holes
        /// list, the result depends on the exterior alone.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (_exteriorGeoCoordinates != null)
                {
                    bool isValid = _exteriorGeoCoordinates.IsValid;
                    if (isValid)
                    {
                        //handle holes
                        foreach (var hole in this.Holes)
                        {
                            if (!hole.IsValid)
                            {
                                isValid = false;
                                break;
                            }
                        }
                    }
                    return isValid;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// This is the middle of the bounding box, not the area centroid. Longitudes -80 to -78
        /// with latitudes 32 to 34 give (-79, 33).
        /// </summary>
        public GeoCoordinate Centroid { get { return new GeoCoordinate(LongitudeCenter, LatitudeCenter); } }
        public double LongitudeMax { get { return _exteriorGeoCoordinates.LongitudeMax; } }
        public double LongitudeMin { get { return _exteriorGeoCoordinates.LongitudeMin; } }
        public double LatitudeMax { get { return _exteriorGeoCoordinates.LatitudeMax; } }
        public double LatitudeMin { get { return _exteriorGeoCoordinates.LatitudeMin; } }
        public double LongitudeCenter { get { return (LongitudeMax + LongitudeMin) / 2; } }
        public double LatitudeCenter { get { return (LatitudeMax + LatitudeMin) / 2; } }

        public GeoCoordinate InteriorCoordinate
        {
            get
            {
                // NTS's InteriorPoint lies inside the polygon, unlike the box center, which can
                // fall outside a concave shape or inside a hole.
                var polygon = AsNTSPolygon();
                var point = polygon.InteriorPoint;
                return new GeoCoordinate(point.X, point.Y);
            }
        }
        public NetTopologySuite.Geometries.LinearRing ExteriorAsNTSLinearRing()
        {
            return this._exteriorGeoCoordinates.AsNTSLinearRing();
        }
        public NetTopologySuite.Geometries.LinearRing[] HolesAsNTSLinearRings()
        {
            var ntsHoles = new List<NetTopologySuite.Geometries.LinearRing>();
            foreach (GeoCoordinates gc in this.Holes)
            {
                ntsHoles.Add(gc.AsNTSLinearRing());
            }
            return ntsHoles.ToArray();
        }
        public NetTopologySuite.Geometries.Polygon AsNTSPolygon()
        {
            // Rebuilt from the rings on each call, so the results always follow the current
            // exterior ring and Holes.
            return new NetTopologySuite.Geometries.Polygon(ExteriorAsNTSLinearRing(), HolesAsNTSLinearRings());
        }
        public bool Contains(GeoCoordinate geoCoordinate)
        {
            // Under NTS Contains, a point lying exactly on the boundary is not counted as
            // contained.
            return this.AsNTSPolygon().Contains(geoCoordinate.AsNTSPoint());
        }
        public double DistanceToKm(GeoCoordinate geoCoordinate)
        {
            var distOp = new NetTopologySuite.Operation.Distance.DistanceOp(this.AsNTSPolygon(), geoCoordinate.AsNTSPoint());
            // NearestPoints gives the nearest point on the polygon and then the given point. Their
            // Y and X are latitude and longitude, which is why the call below passes Y before X. A
            // point inside the polygon gets two matching points and so a distance of zero.
            var pts = distOp.NearestPoints();
            if (pts.Count() == 2)
            {
                return GeographyMath.StraightDistanceKm(pts[0].Y, pts[0].X, pts[1].Y, pts[1].X);
            }
            // double.MaxValue stands for "no result", so callers that rank polygons by distance
            // place these last.
            return double.MaxValue; //outlandish
        }

    }
}
