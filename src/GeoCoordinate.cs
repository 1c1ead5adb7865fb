using System;
using NetTopologySuite.Geometries;

namespace GeoAddressStore
{
    /// <summary>
    /// Geographical coordinate using WGS1984 as reference.
    /// </summary>
    public class GeoCoordinate : IGeographicEntity
    {
        /// <summary>
        /// Attribute holding the latitude value
        /// </summary>
        private double _latitude;

        /// <summary>
        /// Attribute holding the longitude value.
        /// </summary>
        private double _longitude;

        /// <summary>
        /// Latitude value (south-north)
        /// </summary>
        public double Latitude
        {
            get
            {
                return _latitude;
            }
        }

        /// <summary>
        /// Longitude value (west-east)
        /// </summary>
        public double Longitude
        {
            get
            {
                return _longitude;
            }
        }

        /// <summary>
        /// Constructor with coordinate values
        /// </summary>
        /// <param name="longitude"></param>
        /// <param name="latitude"></param>
        public GeoCoordinate(double longitude, double latitude)
        {
            // The constructor takes longitude first and latitude second, the reverse of the
            // property order; swapping the arguments silently transposes the point.
            _latitude = latitude;
            _longitude = longitude;
        }

        /// <summary>
        /// Determines whether the specified coordinate is equal to this instance.
        /// </summary>
        /// <param name="obj">The object.</param>        
        public override bool Equals(object obj)
        {
            try
            {
                // A cast of an object of another type throws and is caught, giving false; a null
                // argument reaches the comparison and throws there, which is also caught.
                GeoCoordinate geoCoord = (GeoCoordinate)obj;

                return geoCoord.Latitude == this._latitude && geoCoord.Longitude == this._longitude;
            }
            catch { return false; }
        }

        /// <summary>
        /// Determines whether the coordinate are valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                bool valid = true;

                // Both bounds are exclusive, so the poles (±90) and the antimeridian (±180) count
                // as invalid.
                if (this._latitude <= -90.0 || this._latitude >= 90.0)
                    valid = false;
                if (this._longitude <= -180.0 || this._longitude >= 180.0)
                    valid = false;            

                return valid;
            }
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that Equals compares, so equal coordinates give equal
            // hash codes.
            return new { _latitude, _longitude }.GetHashCode();
        }

        public double DistanceToKm(GeoCoordinate otherCoordinate)
        {
            return GeographyMath.StraightDistanceKm(this.Latitude, this.Longitude, otherCoordinate.Latitude, otherCoordinate.Longitude);
        }

        public NetTopologySuite.Geometries.Point AsNTSPoint()
        {
            // NTS uses X for longitude and Y for latitude, so longitude is passed first.
            return new NetTopologySuite.Geometries.Point(_longitude, _latitude);
        }

        public NetTopologySuite.Geometries.Coordinate AsNTSCoordinate()
        {
            return new NetTopologySuite.Geometries.Coordinate(_longitude, _latitude);
        }
    }   
}
