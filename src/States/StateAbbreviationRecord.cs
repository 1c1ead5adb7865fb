/*
 * Pairs a state's full name with its abbreviation; the constructor sets both, and both remain
 * writable afterward.
 */
namespace GeoAddressStore.States
{
    public class StateAbbreviationRecord
    {
        public string StateName { get; set; }
        public string StateAbbreviation { get; set; }

        public StateAbbreviationRecord(string stateName, string stateAbbreviation)
        {
            this.StateName = stateName;
            this.StateAbbreviation = stateAbbreviation;
        }
    }
}
