namespace GeoAddressStore
{
    /// <summary>
    /// Envelope of geographic coordinates
    /// </summary>
    public class GeoEnvelope
    {
        /// <summary>
        /// Empty constructor. Attributes should manually be filled.
        /// </summary>
        public GeoEnvelope()
        {
        }

        /// <summary>
        /// Constructor with value initialization.
        /// </summary>
        /// <param name="minLatitude"></param>
        /// <param name="maxLatitude"></param>
        /// <param name="minLongitude"></param>
        /// <param name="maxLongitude"></param>
        public GeoEnvelope(double minLatitude, double maxLatitude, double minLongitude, double maxLongitude)
        {
            // Nothing checks that the minimum is below the maximum; a reversed pair gives a box
            // that contains no points.
            this.MinLatitude = minLatitude;
            this.MaxLatitude = maxLatitude;
            this.MinLongitude = minLongitude;
            this.MaxLongitude = maxLongitude;
        }

        /// <summary>
        /// Gets or sets the minimum latitude attribute.
        /// </summary>
        public double MinLatitude { get; set; }

        /// <summary>
        /// Gets or sets the maximum latitude attribute.
        /// </summary>
        public double MaxLatitude { get; set; }

        /// <summary>
        /// Gets or sets the minimum longitude attribute.
        /// </summary>
        public double MinLongitude { get; set; }

        /// <summary>
        /// Gets or sets the maximum longitude attribute.
        /// </summary>
        public double MaxLongitude { get; set; }

        /// <summary>
        /// The North West geographic coordinate.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore()]
        public GeoCoordinate NW
        {
            get
            {
                // Corners are built longitude first, to match the GeoCoordinate constructor.
                return new GeoCoordinate(this.MinLongitude, this.MaxLatitude);
            }
        }

        /// <summary>
        /// The North East geographic coordinate.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore()]
        public GeoCoordinate NE
        {
            get
            {
                return new GeoCoordinate(this.MaxLongitude, this.MaxLatitude);
            }
        }

        /// <summary>
        /// The South West geographic coordinate.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore()]
        public GeoCoordinate SW
        {
            get
            {
                return new GeoCoordinate(this.MinLongitude, this.MinLatitude);
            }
        }

        /// <summary>
        /// The South East geographic coordinate.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore()]
        public GeoCoordinate SE
        {
            get
            {
                return new GeoCoordinate(this.MaxLongitude, this.MinLatitude);
            }
        }

        /// <summary>
        /// Determines if a geographic coordinate is contained in the envelope.
        /// </summary>
        /// <param name="coordinate"></param>
        /// <returns></returns>
        public bool ContainsCoordinate(GeoCoordinate coordinate)
        {
            // All bounds are inclusive, so points on the edge count as contained. Longitude is
            // compared as a plain interval, so a box that crosses the antimeridian is not handled.
            return coordinate.Latitude <= this.MaxLatitude &&
                coordinate.Latitude >= this.MinLatitude &&
                coordinate.Longitude <= this.MaxLongitude &&
                coordinate.Longitude >= this.MinLongitude;
        }

        /// <summary>
        /// Determines if the envelope overlaps with another envelope.
        /// </summary>
        /// <param name="otherEnvelope"></param>
        /// <returns></returns>
        public bool OverlapsRegion(GeoEnvelope otherEnvelope)
        {
            bool overlaps = false;

            //Point contact with any corner validates overlap.
            if (this.ContainsCoordinate(otherEnvelope.NW) ||
                this.ContainsCoordinate(otherEnvelope.NE) ||
                this.ContainsCoordinate(otherEnvelope.SW) ||
                this.ContainsCoordinate(otherEnvelope.SE)
                )
            {
                overlaps = true;
            }
            else //No point contact found between two envelopes. Overlap is still possible.
            {
                // The reverse test catches one box lying wholly inside the other, where none of
                // the other box's corners fall in this one. Two boxes that cross like a plus sign
                // have no corner inside each other, so their ranges are compared on both axes.
                if (otherEnvelope.ContainsCoordinate(this.NW) ||
                    otherEnvelope.ContainsCoordinate(this.NE) ||
                    otherEnvelope.ContainsCoordinate(this.SW) ||
                    otherEnvelope.ContainsCoordinate(this.SE) ||
                    (this.MinLatitude <= otherEnvelope.MaxLatitude && otherEnvelope.MinLatitude <= this.MaxLatitude &&
                    this.MinLongitude <= otherEnvelope.MaxLongitude && otherEnvelope.MinLongitude <= this.MaxLongitude)
                    )
                {
                    overlaps = true;
                }
            }

            return overlaps;
        }

        /// <summary>
        /// Merges the current envelope with an other envelope and returns the result but does not alter current envelope.
        /// </summary>
        /// <param name="otherEnvelope"></param>
        /// <returns></returns>
        public GeoEnvelope MergeWithEnvelope(GeoEnvelope otherEnvelope)
        {
            double minLatitudeValue = this.MinLatitude;
            double maxLatitudeValue = this.MaxLatitude;
            double minLongitudeValue = this.MinLongitude;
            double maxLongitudeValue = this.MaxLongitude;

            // Each bound is widened on its own. Example: (0..10, 0..10) merged with (5..20, -5..3)
            // gives latitude 0..20 and longitude -5..10.
            if (otherEnvelope.MinLatitude < minLatitudeValue)
                minLatitudeValue = otherEnvelope.MinLatitude;
            if (otherEnvelope.MaxLatitude > maxLatitudeValue)
                maxLatitudeValue = otherEnvelope.MaxLatitude;
            if (otherEnvelope.MinLongitude < minLongitudeValue)
                minLongitudeValue = otherEnvelope.MinLongitude;
            if (otherEnvelope.MaxLongitude > maxLongitudeValue)
                maxLongitudeValue = otherEnvelope.MaxLongitude;

            return new GeoEnvelope(minLatitudeValue, maxLatitudeValue, minLongitudeValue, maxLongitudeValue);
        }
    }   
}
