using Jalrivan.Entities.Connector.V1;

namespace Web.Models.Tfs
{
    public class TfsConnectionSettingsModel : PasswordConnectionSettingsModel<TfsConnectionSettingsModel>
    {
        public CredentialsType? CredentialsType { get; set; }

        /// <summary>
        /// Signs in with the Windows account of this computer instead of a user name and password.
        /// </summary>
        public bool AutoDetectSettings { get; set; }

        /// <summary>
        /// Collection URLs found on this computer, offered in the form.
        /// </summary>
        public string[] UrlOptions { get; set; }
    }
}
