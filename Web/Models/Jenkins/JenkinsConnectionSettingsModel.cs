using Jalrivan.Entities.Connector.V1;

namespace Web.Models.Jenkins
{
    public class JenkinsConnectionSettingsModel : PasswordConnectionSettingsModel<JenkinsConnectionSettingsModel>
    {
        public CredentialsType CredentialsType { get; set; }
    }
}
