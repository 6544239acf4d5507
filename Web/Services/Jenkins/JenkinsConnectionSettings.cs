/*
 * Jenkins connection settings: a server URL plus optional password credentials, reported as
 * Password when set and Anonymous otherwise.
 */
using Jalrivan.Common;
using Web.Common;
using Web.Services.Builds;

namespace Web.Services.Jenkins
{
    public class JenkinsConnectionSettings : IConnectionSettings
    {
        public string ServerUrl
        { get; set; }

        public PasswordCredentials Credentials
        { get; set; }

        public ISettingsBase Clone()
        {
            return this.ShalowClone();
        }

        public CredentialsType GetCredentialsType()
        {
            return this.Credentials == null ? CredentialsType.Anonymous : CredentialsType.Password;
        }

        /// <summary>
        /// Afterwards GetCredentialsType reports Anonymous.
        /// </summary>
        public void ClearCredentials()
        {
            this.Credentials = null;
        }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            // Exact string match on ServerUrl, where two null URLs also match; credentials are
            // ignored.
            return other is JenkinsConnectionSettings o && o.ServerUrl == this.ServerUrl;
        }

        public ConnectionSettingType Type => ConnectionSettingType.Jenkins;
    }
}
