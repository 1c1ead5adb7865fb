using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;

namespace GeoAddressStore
{
    /// <summary>
    /// List of geographic coordinates
    /// </summary>
    public class GeoCoordinates : List<GeoCoordinate>, IGeographicSpatialEntity
    {
        /// <summary>
        /// Empty constructor. Note that the set will not be valid as a polygon to use the <see cref="IsValid"/> method. Coordinates should be explicitly added.
        /// </summary>
        public GeoCoordinates()
        {
        }

        /// <summary>
        /// Constructor with coordinates set values.
        /// </summary>
        /// <param name="coordinateList"></param>
        public GeoCoordinates(List<GeoCoordinate> coordinateList)
        {
            // Copies the references into this list; later changes to the source list are not seen
            // here.
            this.AddRange(coordinateList);
        }

        /// <summary>
        /// Gets the center point of the spatial entity
        /// </summary>
        public GeoCoordinate Centroid
        {
            get
            {
                // This is the centre of the bounding box, not an area-weighted centroid, and it
                // throws on an empty set. Example: latitudes 10 and 20 with longitudes 0 and 30
                // give (lon 15, lat 15).
                return new GeoCoordinate(this.LongitudeCenter, this.LatitudeCenter);
            }
        }

        /// <summary>
        /// Gets the latitude value at the center of the coordinates set.
        /// </summary>
        public double LatitudeCenter
        {
            get
            {
                return (this.LatitudeMax + this.LatitudeMin) / 2.0;
            }
        }

        /// <summary>
        /// Gets the highest latitude value for the coordinates set.
        /// </summary>
        public double LatitudeMax
        {
            get
            {
                if (this.Count > 0)
                    return this.Select(geoCoord => geoCoord.Latitude).Max();
                else
                    throw new Exception("Cannot calculate maximum latitude with 0 geographical coordinates.");
            }
        }

        /// <summary>
        /// Gets the lowest latitude value for the coordinates set.
        /// </summary>
        public double LatitudeMin
        {
            get
            {
                if (this.Count > 0)
                    return this.Select(geoCoord => geoCoord.Latitude).Min();
                else
                    throw new Exception("Cannot calculate the minimum latitude with 0 geographical coordinates.");
            }
        }

        /// <summary>
        /// Gets the longitude value at the center of the coordinate set.
        /// </summary>
        public double LongitudeCenter
        {
            get
            {
                // A set that crosses the antimeridian gives a centre on the far side of the globe.
                // Example: longitudes 179 and -179 give 0.
                return (this.LongitudeMax + this.LongitudeMin) / 2.0;
            }
        }

        /// <summary>
        /// Gets the highest longitude value for the coordinates set.
        /// </summary>
        public double LongitudeMax
        {
            get
            {
                if (this.Count > 0)
                    return this.Select(geoCoord => geoCoord.Longitude).Max();
                else
                    throw new Exception("Cannot calculate the maximum longitude with 0 geographical coordinates.");
            }
        }

        /// <summary>
        /// Gets the lowest longitude value for the coordinates set.
        /// </summary>
        public double LongitudeMin
        {
            get
            {
                // Throws on an empty set; the message says "latitude" although this getter
                // computes the minimum longitude.
                if (this.Count > 0)
                    return this.Select(geoCoord => geoCoord.Longitude).Min();
                else
                    throw new Exception("Cannot calculate the minimum latitude with 0 geographical coordinates.");
            }
        }

        /// <summary>
        /// Gets a coordinates that is within the entiy.
        /// </summary>
        public GeoCoordinate InteriorCoordinate
        {
            get
            {
                // The ring is taken as a polygon, so the point lies inside its area, not on its
                // line. Building the ring throws when the set is not closed or has too few points.
                Point centerPoint = new Polygon(this.AsNTSLinearRing()).InteriorPoint;

                return new GeoCoordinate(centerPoint.X, centerPoint.Y);
            }
        }

        /// <summary>
        /// Determines if a set qualifies as a valid polygon: it must have dimension, be a loop and contain only valid coordinates.
        /// </summary>
        public bool IsValid
        {
            get
            {                
                // The checks run left to right and stop at the first false, so an empty set never
                // reaches IsLoop.
                return this.HasDimension && this.IsLoop && this.AllCoordinatesAreValid;
            }
        }

        /// <summary>
        /// Determines if a set qualifies as a loop. The starting point and end point must coincide for it to be true.
        /// </summary>
        public bool IsLoop
        {
            get
            {
                if(Count > 0)
                    return this[0].Equals(this[this.Count()-1]);

                return false;
            }
        }

        /// <summary>
        /// Determines if all the coordinates contained in the set are valid coordinates.
        /// </summary>
        public bool AllCoordinatesAreValid
        {
            get
            {
                bool validPoints = true;
                foreach(GeoCoordinate coord in this)
                {
                    if(!coord.IsValid)
                    {
                        validPoints = false;
                        break;
                    }
                }

                return validPoints;
            }
        }

        /// <summary>
        /// Determines if the object can be a valid polygon with the assumption of the validity of the individual coordinate points contained in the object.
        /// </summary>
        public bool HasDimension
        {
            get
            {
                // A closed ring needs at least four entries, since the first point is repeated at
                // the end.
                return this.Count > 3;
            }
        }

        /// <summary>
        /// Returns the coordinate sequence as a Coordinate array as defined in NTS.
        /// </summary>
        /// <returns></returns>
        public Coordinate[] AsNTSCoordinateArray()
        {
            List<Coordinate> coordList = new List<Coordinate>();

            foreach (GeoCoordinate coord in this)
            {
                coordList.Add(coord.AsNTSCoordinate());
            }

            return coordList.ToArray();
        }

        public LinearRing AsNTSLinearRing()
        {
            return new LinearRing(this.AsNTSCoordinateArray());
        }
    }   
}
