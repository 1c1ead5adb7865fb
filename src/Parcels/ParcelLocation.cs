/*
 * Holds one parcel's geometry, its id and the street address read from the same stored document.
 */
using GeoAddressStore.Addresses;

namespace GeoAddressStore.Parcels
{
    public class ParcelLocation
    {
        public GeoMultiPolygon ParcelMultiPolygon { get; set; }
        public string Parcel_Id { get; set; }
        public AddressLocation parcelAddress { get; set; }
    }
}
