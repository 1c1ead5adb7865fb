/*
 * Carries license text to a handler, which sets LicenseAccepted; that flag starts false.
 */
namespace MongoDbReverseGeocoder
{
    public class AcceptLicensesEventArgs
    {
        public string LicenseText { get; set; }
        public bool LicenseAccepted { get; set; } = false;
    }
}
