/*
 * Server info, read once per connection. Major and minor form the version, and InternalId becomes
 * the instance id.
 */
namespace Web.Services.TeamCity.Entities
{
    public class Server
    {
        public string Version { get; set; }
        public int VersionMajor { get; set; }
        public int VersionMinor { get; set; }

        public string InternalId { get; set; }

    }
}
