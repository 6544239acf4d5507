/*
 * AppVeyor connection settings whose only data is an optional token; the credentials type is Token
 * when one is set, otherwise Anonymous.
 */
using Jalrivan.Common;
using Web.Common;
using Web.Services.Builds;

namespace Web.Services.Appveyor
{
    public class AppVeyorConnectionSettings : IConnectionSettings
    {
        public TokenCredentials Credentials { get; set; }
        public ConnectionSettingType Type => ConnectionSettingType.AppVeyor;

        public CredentialsType GetCredentialsType()
        {
            return this.Credentials == null ? CredentialsType.Anonymous : CredentialsType.Token;
        }

        public void ClearCredentials()
        {
            this.Credentials = null;
        }

        /// <summary>
        /// With no server address or other field, any two AppVeyor settings count as equal apart
        /// from credentials.
        /// </summary>
        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            return other is AppVeyorConnectionSettings;
        }

        public ISettingsBase Clone()
        {
            return this.ShalowClone();
        }
    }
}
