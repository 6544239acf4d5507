/*
 * Connection settings for a server addressed by Url, with optional credentials whose own Type
 * decides the credentials type reported, or Anonymous when there are none.
 */
using Jalrivan.Common;
using Web.Common;
using Web.Services.Builds;

namespace Web.Services.JalrivanProtocol
{
    public class CompatibleServerConnectionSettings : IConnectionSettings
    {
        public ConnectionSettingType Type => ConnectionSettingType.CompatibleServer;
        public string Url { get; set; }
        public Credentials Credentials { get; set; }

        public ISettingsBase Clone()
        {
            return new CompatibleServerConnectionSettings
            {
                Url = this.Url,
                Credentials = this.Credentials,
            };
        }

        public CredentialsType GetCredentialsType()
        {
            return Credentials == null ? CredentialsType.Anonymous : Credentials.Type;
        }

        public void ClearCredentials()
        {
            this.Credentials = null;
        }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            // Plain == is ordinal, so URLs differing only in case or a trailing slash count as
            // different servers; credentials are ignored.
            return other is CompatibleServerConnectionSettings o && o.Url == Url;
        }
    }
}
