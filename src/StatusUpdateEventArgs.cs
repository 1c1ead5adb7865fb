/*
 * Carries one progress or error notice: a completion value, an error flag, a message and a license
 * flag.
 */
using System;

namespace GeoAddressStore
{
    public class StatusUpdateEventArgs : EventArgs
    {
        public float PercentComplete { get; set; } = 0;
        public bool HasError { get; set; } = false;
        public string Message { get; set; } = "";
        public bool isLicenseAccept { get; set; } = false;
    }
}
