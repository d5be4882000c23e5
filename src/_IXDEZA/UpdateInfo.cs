/*
 * Holds the version, description, download url and MD5 checksum of a release, as read by
 * Updater.CheckUpdate.
 */
namespace _IXDEZA
{
    public class UpdateInfo
    {
        public string version;
        public string description;
        public string url;
        public string md5;
    }
}
