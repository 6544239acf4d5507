/*
 * GitLab connection settings holding a server URL, a token, a login name and an email, with URL
 * matching used to tell servers apart.
 */
using System.Net.Http;
using Jalrivan.Common;
using Web.Common;
using Web.Services.Builds;

namespace Web.Services.Gitlab
{
    public class GitlabConnectionSettings : IConnectionSettings
    {
        public ConnectionSettingType Type => ConnectionSettingType.Gitlab;

        /// <summary>
        /// Defaults to the public GitLab site.
        /// </summary>
        public string ServerUrl { get; set; } = "https://gitlab.com";

        public TokenCredentials Token
        { get; set; }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            if (other is GitlabConnectionSettings s)
                return StringUtils.UrlEqualsCI(s.ServerUrl, ServerUrl);
            return false;
        }

        public ISettingsBase Clone()
        {
            return this.ShalowClone();
        }

        /// <summary>
        /// Reports Token even when Token is null, for example after ClearCredentials.
        /// </summary>
        public CredentialsType GetCredentialsType()
        {
            return CredentialsType.Token;
        }

        /// <summary>
        /// Only the token is dropped; LoginName and Email stay.
        /// </summary>
        public void ClearCredentials()
        {
            this.Token = null;
        }

        public string LoginName
        { get; set; }

        public string Email
        { get; set; }
    }
}
