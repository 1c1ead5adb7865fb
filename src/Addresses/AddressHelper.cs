using System;
using System.Collections.Generic;
using System.Linq;

namespace GeoAddressStore.Addresses
{
    /// <summary>
    /// Helpers for parsing street lines.
    /// </summary>
    public static class AddressHelper
    {
        private static readonly HashSet<string> _directionWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "N", "S", "E", "W", "NE", "NW", "SE", "SW",
            "NORTH", "SOUTH", "EAST", "WEST", "NORTHEAST", "NORTHWEST", "SOUTHEAST", "SOUTHWEST"
        };

        private static readonly HashSet<string> _streetTypeWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ST", "STREET", "AVE", "AV", "AVENUE", "RD", "ROAD", "DR", "DRIVE", "LN", "LANE", "BLVD", "BOULEVARD",
            "CT", "COURT", "PL", "PLACE", "WAY", "CIR", "CIRCLE", "HWY", "HIGHWAY", "PKWY", "PARKWAY",
            "TER", "TERRACE", "TRL", "TRAIL", "SQ", "SQUARE", "LOOP", "RUN", "PIKE", "ALY", "ALLEY"
        };

        /// <summary>
        /// The significant words of a street line: what is left once the leading house number,
        /// the direction words at either end and the closing street-type word are taken off.
        /// "123 N Main St" gives "Main"; a line with nothing significant left gives "".
        /// </summary>
        public static string GetImportantPartOfAddress(string street)
        {
            List<string> words = (street ?? "").Replace(".", " ").Replace(",", " ")
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            if (words.Count > 0 && words[0].All(char.IsDigit))
            {
                words.RemoveAt(0);
            }
            if (words.Count > 0 && _directionWords.Contains(words[words.Count - 1]))
            {
                words.RemoveAt(words.Count - 1);
            }
            if (words.Count > 0 && _streetTypeWords.Contains(words[words.Count - 1]))
            {
                words.RemoveAt(words.Count - 1);
            }
            while (words.Count > 0 && _directionWords.Contains(words[0]))
            {
                words.RemoveAt(0);
            }

            return string.Join(" ", words);
        }
    }
}
