using Jalrivan.Entities.Connector.V1;

namespace Web.Models.JalriVanCompatible
{
    public class CompatibleServerConnectionSettingsModel : PasswordConnectionSettingsModel<CompatibleServerConnectionSettingsModel>
    {
        public CredentialsType? CredentialsType { get; set; }

        public string Token { get; set; }

        public bool HasToken { get; set; }
    }
}
