/*
 * Connection settings for a collection at CollectionUrl, with optional credentials and the
 * permissions recorded for a token; the credentials type comes from Credentials.Type, or Anonymous
 * when there are none.
 */
using Jalrivan.Common;
using Web.Common;
using Web.Models;
using Web.Services.Builds;

namespace Web.Services.Tfs
{
    public class TfsConnectionSettings : IConnectionSettings
    {
        public string CollectionUrl
        { get; set; }

        public Credentials Credentials
        { get; set; }

        public VstsTokenPermissions? TokenPermissions
        { get; set; }

        public ISettingsBase Clone()
        {
            return new TfsConnectionSettings
            {
                CollectionUrl = this.CollectionUrl,
                Credentials = this.Credentials,
                TokenPermissions = this.TokenPermissions,
            };
        }

        public CredentialsType GetCredentialsType()
        {
            return this.Credentials == null ? CredentialsType.Anonymous : this.Credentials.Type;
        }

        /// <summary>
        /// TokenPermissions is cleared along with the credentials, so no permission set is left
        /// without the credentials it describes.
        /// </summary>
        public void ClearCredentials()
        {
            this.Credentials = null;
            this.TokenPermissions = null;
        }

        public bool EqualsWithoutCredentials(IConnectionSettings other)
        {
            // Ordinal comparison of CollectionUrl only; credentials and permissions are ignored.
            return other is TfsConnectionSettings o && o.CollectionUrl == this.CollectionUrl;
        }

        public ConnectionSettingType Type => ConnectionSettingType.Tfs;
    }
}
