// Stand-in for a MongoDB server, which cannot be had here: the query filters. The geometry is
// handed on to NetTopologySuite.
using MongoDB.Bson;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Distance;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MongoStandIn
{
    /// <summary>
    /// Matches a collection's documents against a query filter: equality and $eq, $and, $or,
    /// $in, $regex, $text, and on GeoJSON fields $near, $geoWithin and $geoIntersects.
    /// </summary>
    public class QueryMatcher
    {
        /// <summary>
        /// The sphere radius that MongoDB measures $near distances on.
        /// </summary>
        private const double EarthRadiusMeters = 6378100;

        private static readonly GeometryFactory _geometryFactory = new GeometryFactory();
        private readonly StoredCollection _collection;
        private bool _hasNear;
        /// <summary>
        /// The query's geometries, parsed once by Check and keyed by their GeoJSON.
        /// </summary>
        private readonly Dictionary<BsonValue, Geometry> _queryGeometries = new Dictionary<BsonValue, Geometry>();
        private double _nearDistance;

        public QueryMatcher(StoredCollection collection)
        {
            _collection = collection;
        }

        /// <summary>
        /// The matching documents in insertion order, or nearest first when the filter holds
        /// $near. As in MongoDB, $near and $text are refused without a 2dsphere or text index,
        /// and a malformed query geometry is an error, whether or not any document is there.
        /// </summary>
        public List<BsonDocument> Find(BsonDocument filter)
        {
            Check(filter);
            var matches = new List<KeyValuePair<BsonDocument, double>>();
            foreach (BsonDocument document in _collection.Documents)
            {
                _nearDistance = 0;
                if (Matches(document, filter))
                {
                    matches.Add(new KeyValuePair<BsonDocument, double>(document, _nearDistance));
                }
            }
            IEnumerable<KeyValuePair<BsonDocument, double>> ordered = _hasNear ? matches.OrderBy(m => m.Value) : (IEnumerable<KeyValuePair<BsonDocument, double>>)matches;
            return ordered.Select(m => m.Key).ToList();
        }

        private void Check(BsonDocument filter)
        {
            foreach (BsonElement element in filter)
            {
                if (element.Name == "$and" || element.Name == "$or")
                {
                    foreach (BsonValue clause in element.Value.AsBsonArray)
                    {
                        Check(clause.AsBsonDocument);
                    }
                }
                else if (element.Name == "$text" && !_collection.HasIndexOfType(null, "text"))
                {
                    throw new ArgumentException("text index required for $text query");
                }
                else if (element.Value.IsBsonDocument)
                {
                    BsonDocument condition = element.Value.AsBsonDocument;
                    if (condition.Contains("$near"))
                    {
                        _hasNear = true;
                        if (!_collection.HasIndexOfType(element.Name, "2dsphere"))
                        {
                            throw new ArgumentException("unable to find index for $geoNear query");
                        }
                        AddQueryGeometry(condition["$near"]["$geometry"]);
                    }
                    // Only a $geometry shape is read here. MongoDB also accepts the legacy $box,
                    // $polygon, $center and $centerSphere forms of $geoWithin, which throw in this
                    // stub on the missing $geometry key.
                    foreach (string geoOperator in new[] { "$geoWithin", "$geoIntersects" })
                    {
                        if (condition.Contains(geoOperator))
                        {
                            AddQueryGeometry(condition[geoOperator]["$geometry"]);
                        }
                    }
                }
            }
        }

        private bool Matches(BsonDocument document, BsonDocument filter)
        {
            foreach (BsonElement element in filter)
            {
                bool matches;
                switch (element.Name)
                {
                    case "$and":
                        matches = element.Value.AsBsonArray.All(clause => Matches(document, clause.AsBsonDocument));
                        break;
                    case "$or":
                        matches = element.Value.AsBsonArray.Any(clause => Matches(document, clause.AsBsonDocument));
                        break;
                    case "$text":
                        matches = MatchesText(document, element.Value["$search"].AsString);
                        break;
                    // $nor and any other top-level operator not handled above fall through to this
                    // case and are looked up as field names. MongoDB evaluates $nor as an
                    // operator.
                    default:
                        document.TryGetValue(element.Name, out BsonValue value);
                        matches = MatchesCondition(value, element.Value);
                        break;
                }
                if (!matches)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// value is null when the field is missing.
        /// </summary>
        private bool MatchesCondition(BsonValue value, BsonValue condition)
        {
            if (!condition.IsBsonDocument || !condition.AsBsonDocument.Names.Any(n => n.StartsWith("$")))
            {
                return condition.IsBsonRegularExpression ? MatchesRegex(value, condition.AsBsonRegularExpression) : EqualsValue(value, condition);
            }
            foreach (BsonElement operation in condition.AsBsonDocument)
            {
                bool matches;
                switch (operation.Name)
                {
                    case "$eq":
                        matches = EqualsValue(value, operation.Value);
                        break;
                    case "$in":
                        // A regular expression inside $in is compared here only as a value,
                        // whereas MongoDB matches it against the field as a pattern.
                        matches = operation.Value.AsBsonArray.Any(candidate => EqualsValue(value, candidate));
                        break;
                    case "$regex":
                        matches = MatchesRegex(value, operation.Value.IsBsonRegularExpression ? operation.Value.AsBsonRegularExpression
                            : new BsonRegularExpression(operation.Value.AsString, condition.AsBsonDocument.GetValue("$options", "").AsString));
                        break;
                    case "$options":
                        matches = true;
                        break;
                    case "$near":
                        matches = MatchesNear(value, operation.Value.AsBsonDocument);
                        break;
                    case "$geoWithin":
                        matches = MatchesGeometry(value, operation.Value["$geometry"], (query, stored) => query.Covers(stored));
                        break;
                    case "$geoIntersects":
                        matches = MatchesGeometry(value, operation.Value["$geometry"], (query, stored) => query.Intersects(stored));
                        break;
                    default:
                        // Operators not listed above, such as $gt, $ne or $exists, throw in this
                        // stub; MongoDB evaluates them.
                        throw new ArgumentException(string.Format("unknown operator: {0}", operation.Name));
                }
                if (!matches)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A missing field equals only null; an array field equals a value that it holds.
        /// </summary>
        private static bool EqualsValue(BsonValue value, BsonValue operand)
        {
            if (value == null)
            {
                return operand.IsBsonNull;
            }
            if (value.IsNumeric && operand.IsNumeric)
            {
                return value.ToDouble() == operand.ToDouble();
            }
            return value.Equals(operand) || (value.IsBsonArray && value.AsBsonArray.Contains(operand));
        }

        /// <summary>
        /// .NET regular expressions, so patterns that carry (?i) work as written.
        /// </summary>
        private static bool MatchesRegex(BsonValue value, BsonRegularExpression regularExpression)
        {
            // Only the i option is honoured; the m, s and x options that MongoDB applies are
            // ignored in this stub.
            RegexOptions options = regularExpression.Options.Contains("i") ? RegexOptions.IgnoreCase : RegexOptions.None;
            return value != null && value.IsString && Regex.IsMatch(value.AsString, regularExpression.Pattern, options);
        }

        /// <summary>
        /// True when any search word equals a word of one of the document's strings, case
        /// ignored.
        /// </summary>
        private static bool MatchesText(BsonDocument document, string search)
        {
            HashSet<string> searchWords = new HashSet<string>(Words(search), StringComparer.OrdinalIgnoreCase);
            // MongoDB matches $text only against the fields of the text index, with stemming and
            // stop words. This stub instead looks at every string in the document, nested ones
            // included, and needs whole words that are equal apart from case.
            return StringsOf(document).Any(text => Words(text).Any(searchWords.Contains));
        }

        private static IEnumerable<string> Words(string text)
        {
            return Regex.Split(text, @"[^\p{L}\p{N}]+").Where(word => word.Length > 0);
        }

        private static IEnumerable<string> StringsOf(BsonValue value)
        {
            if (value.IsString)
            {
                return new[] { value.AsString };
            }
            if (value.IsBsonDocument)
            {
                return value.AsBsonDocument.Values.SelectMany(StringsOf);
            }
            return value.IsBsonArray ? value.AsBsonArray.SelectMany(StringsOf) : Enumerable.Empty<string>();
        }

        /// <summary>
        /// Distance in metres on the sphere from the $near point to the stored geometry's nearest
        /// point, 0 when the point lies inside it; kept for ordering the results.
        /// </summary>
        private bool MatchesNear(BsonValue value, BsonDocument near)
        {
            Geometry stored = TryParseGeometry(value);
            if (stored == null)
            {
                return false;
            }
            Geometry point = _queryGeometries[near["$geometry"]];
            Coordinate[] nearestPoints = DistanceOp.NearestPoints(stored, point);
            _nearDistance = stored.Covers(point) ? 0 : SphereDistanceMeters(nearestPoints[0], nearestPoints[1]);
            return _nearDistance >= near.GetValue("$minDistance", 0).ToDouble()
                && _nearDistance <= near.GetValue("$maxDistance", double.MaxValue).ToDouble();
        }

        private bool MatchesGeometry(BsonValue value, BsonValue queryGeometry, Func<Geometry, Geometry, bool> test)
        {
            Geometry stored = TryParseGeometry(value);
            return stored != null && test(_queryGeometries[queryGeometry], stored);
        }

        private void AddQueryGeometry(BsonValue queryGeometry)
        {
            _queryGeometries[queryGeometry] = ParseGeometry(queryGeometry);
        }

        private static double SphereDistanceMeters(Coordinate a, Coordinate b)
        {
            double toRadians = Math.PI / 180;
            double deltaLatitude = (b.Y - a.Y) * toRadians;
            double deltaLongitude = (b.X - a.X) * toRadians;
            double h = Math.Pow(Math.Sin(deltaLatitude / 2), 2) + Math.Cos(a.Y * toRadians) * Math.Cos(b.Y * toRadians) * Math.Pow(Math.Sin(deltaLongitude / 2), 2);
            return 2 * EarthRadiusMeters * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        private static Geometry TryParseGeometry(BsonValue value)
        {
            try
            {
                return ParseGeometry(value);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A GeoJSON Point, Polygon or MultiPolygon; anything else, an open or short ring, a
        /// coordinate off the globe or a self-crossing polygon throws.
        /// </summary>
        public static Geometry ParseGeometry(BsonValue value)
        {
            BsonDocument geoJson = value.AsBsonDocument;
            BsonArray coordinates = geoJson["coordinates"].AsBsonArray;
            Geometry geometry;
            switch (geoJson["type"].AsString)
            {
                case "Point":
                    geometry = _geometryFactory.CreatePoint(ParsePosition(coordinates));
                    break;
                case "Polygon":
                    geometry = ParsePolygon(coordinates);
                    break;
                case "MultiPolygon":
                    geometry = _geometryFactory.CreateMultiPolygon(coordinates.Select(polygon => ParsePolygon(polygon.AsBsonArray)).ToArray());
                    break;
                default:
                    throw new ArgumentException(string.Format("unknown GeoJSON type: {0}", geoJson["type"]));
            }
            if (!geometry.IsValid)
            {
                throw new ArgumentException(string.Format("Can't extract geo keys: invalid geometry {0}", geoJson));
            }
            return geometry;
        }

        private static Polygon ParsePolygon(BsonArray rings)
        {
            LinearRing[] linearRings = rings.Select(ring => _geometryFactory.CreateLinearRing(ring.AsBsonArray.Select(ParsePosition).ToArray())).ToArray();
            return _geometryFactory.CreatePolygon(linearRings[0], linearRings.Skip(1).ToArray());
        }

        private static Coordinate ParsePosition(BsonValue position)
        {
            double longitude = position[0].ToDouble();
            double latitude = position[1].ToDouble();
            if (Math.Abs(longitude) > 180 || Math.Abs(latitude) > 90)
            {
                throw new ArgumentException(string.Format("longitude/latitude is out of bounds, lng: {0} lat: {1}", longitude, latitude));
            }
            return new Coordinate(longitude, latitude);
        }
    }
}
