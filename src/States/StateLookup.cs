/*
 * Maps US state names or abbreviations to lowercase two-letter abbreviations from a static table
 * of fifty states. Initialize fills the table and must run before any lookup, since the list is
 * null until then; calling it again replaces the table. A lookup tries an abbreviation match
 * first, then an exact full name, then a partial name that fits exactly one state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GeoAddressStore.States
{
    public static class StateLookup
    {
        /// <summary>
        /// Names are stored uppercase and abbreviations lowercase; the lookup depends on this
        /// casing when it compares input.
        /// </summary>
        public static List<StateAbbreviationRecord> StateAbbreviations;

        public static void Initialize()
        {
            StateAbbreviations = new List<StateAbbreviationRecord>();
            StateAbbreviations.Add(new StateAbbreviationRecord("ALABAMA", "al"));
            StateAbbreviations.Add(new StateAbbreviationRecord("ALASKA", "ak"));
            StateAbbreviations.Add(new StateAbbreviationRecord("ARIZONA", "az"));
            StateAbbreviations.Add(new StateAbbreviationRecord("ARKANSAS", "ar"));
            StateAbbreviations.Add(new StateAbbreviationRecord("CALIFORNIA", "ca"));
            StateAbbreviations.Add(new StateAbbreviationRecord("COLORADO", "co"));
            StateAbbreviations.Add(new StateAbbreviationRecord("CONNECTICUT", "ct"));
            StateAbbreviations.Add(new StateAbbreviationRecord("DELAWARE", "de"));
            StateAbbreviations.Add(new StateAbbreviationRecord("FLORIDA", "fl"));
            StateAbbreviations.Add(new StateAbbreviationRecord("GEORGIA", "ga"));
            StateAbbreviations.Add(new StateAbbreviationRecord("HAWAII", "hi"));
            StateAbbreviations.Add(new StateAbbreviationRecord("IDAHO", "id"));
            StateAbbreviations.Add(new StateAbbreviationRecord("ILLINOIS", "il"));
            StateAbbreviations.Add(new StateAbbreviationRecord("INDIANA", "in"));
            StateAbbreviations.Add(new StateAbbreviationRecord("IOWA", "ia"));
            StateAbbreviations.Add(new StateAbbreviationRecord("KANSAS", "ks"));
            StateAbbreviations.Add(new StateAbbreviationRecord("KENTUCKY", "ky"));
            StateAbbreviations.Add(new StateAbbreviationRecord("LOUISIANA", "la"));
            StateAbbreviations.Add(new StateAbbreviationRecord("MAINE", "me"));
            StateAbbreviations.Add(new StateAbbreviationRecord("MARYLAND", "md"));
            StateAbbreviations.Add(new StateAbbreviationRecord("MASSACHUSETTS", "ma"));
            StateAbbreviations.Add(new StateAbbreviationRecord("MICHIGAN", "mi"));
            StateAbbreviations.Add(new StateAbbreviationRecord("MINNESOTA", "mn"));
            StateAbbreviations.Add(new StateAbbreviationRecord("MISSISSIPPI", "ms"));
            StateAbbreviations.Add(new StateAbbreviationRecord("MISSOURI", "mo"));
            StateAbbreviations.Add(new StateAbbreviationRecord("MONTANA", "mt"));
            StateAbbreviations.Add(new StateAbbreviationRecord("NEBRASKA", "ne"));
            StateAbbreviations.Add(new StateAbbreviationRecord("NEVADA", "nv"));
            StateAbbreviations.Add(new StateAbbreviationRecord("NEW HAMPSHIRE", "nh"));
            StateAbbreviations.Add(new StateAbbreviationRecord("NEW JERSEY", "nj"));
            StateAbbreviations.Add(new StateAbbreviationRecord("NEW MEXICO", "nm"));
            StateAbbreviations.Add(new StateAbbreviationRecord("NEW YORK", "ny"));
            StateAbbreviations.Add(new StateAbbreviationRecord("NORTH CAROLINA", "nc"));
            StateAbbreviations.Add(new StateAbbreviationRecord("NORTH DAKOTA", "nd"));
            StateAbbreviations.Add(new StateAbbreviationRecord("OHIO", "oh"));
            StateAbbreviations.Add(new StateAbbreviationRecord("OKLAHOMA", "ok"));
            StateAbbreviations.Add(new StateAbbreviationRecord("OREGON", "or"));
            StateAbbreviations.Add(new StateAbbreviationRecord("PENNSYLVANIA", "pa"));
            StateAbbreviations.Add(new StateAbbreviationRecord("RHODE ISLAND", "ri"));
            StateAbbreviations.Add(new StateAbbreviationRecord("SOUTH CAROLINA", "sc"));
            StateAbbreviations.Add(new StateAbbreviationRecord("SOUTH DAKOTA", "sd"));
            StateAbbreviations.Add(new StateAbbreviationRecord("TENNESSEE", "tn"));
            StateAbbreviations.Add(new StateAbbreviationRecord("TEXAS", "tx"));
            StateAbbreviations.Add(new StateAbbreviationRecord("UTAH", "ut"));
            StateAbbreviations.Add(new StateAbbreviationRecord("VERMONT", "vt"));
            StateAbbreviations.Add(new StateAbbreviationRecord("VIRGINIA", "va"));
            StateAbbreviations.Add(new StateAbbreviationRecord("WASHINGTON", "wa"));
            StateAbbreviations.Add(new StateAbbreviationRecord("WEST VIRGINIA", "wv"));
            StateAbbreviations.Add(new StateAbbreviationRecord("WISCONSIN", "wi"));
            StateAbbreviations.Add(new StateAbbreviationRecord("WYOMING", "wy"));
        }

        /// <summary>
        /// Returns the lowercase abbreviation, or an empty string when nothing matches or a partial
        /// name fits several states; stateName must not be null, because ToLower and ToUpper are
        /// called on it.
        /// </summary>
        public static string getAbbreviationForState(string stateName)
        {
            // Lowercasing the input lets "TX" or "tx" match the stored abbreviation directly.
            StateAbbreviationRecord stateAbbreviation = StateAbbreviations.Where(s => s.StateAbbreviation == stateName.ToLower()).FirstOrDefault();
            if (stateAbbreviation == null)
            {
                // Substring search on the uppercased input: "carolina" finds NORTH CAROLINA and
                // SOUTH CAROLINA, and an empty string matches every name.
                List<StateAbbreviationRecord> abbreviationMatches = StateAbbreviations.Where(s => s.StateName.Contains(stateName.ToUpper())).ToList();
                // An exact name wins over other substring hits, so "kansas" gives "ks" despite
                // ARKANSAS, and "virginia" gives "va" despite WEST VIRGINIA.
                StateAbbreviationRecord exactMatch = abbreviationMatches.Where(s => s.StateName == stateName.ToUpper()).FirstOrDefault();
                if (exactMatch != null)
                {
                    stateAbbreviation = exactMatch;
                }
                else if (abbreviationMatches.Count == 1)
                {
                    // A partial name is accepted only when it is unique: "hamp" gives "nh", while
                    // "carolina" matches two states and falls through to the empty result.
                    stateAbbreviation = abbreviationMatches[0];
                }
            }

            if (stateAbbreviation != null)
            {
                return stateAbbreviation.StateAbbreviation;
            }

            // Unmatched and ambiguous input both end here, including empty input, which matches
            // all fifty names and has no exact match.
            return "";
        }
    }

}
