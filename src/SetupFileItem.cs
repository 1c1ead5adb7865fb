/*
 * Plain data holder for one setup file: its type, its name, and an IsInMongoDb flag.
 */
namespace GeoAddressStore
{
    public class SetupFileItem
    {
        public string FileType
        {
            set;
            get;
        }

        public string FileName
        {
            set;
            get;
        }

        public bool IsInMongoDb
        {
            set;
            get;
        }
    }
}
