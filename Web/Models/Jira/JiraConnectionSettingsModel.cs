using Jalrivan.Entities.Connector.V1;

namespace Web.Models.Jira
{
    public class JiraConnectionSettingsModel : PasswordConnectionSettingsModel<JiraConnectionSettingsModel>
    {
        public CredentialsType CredentialsType { get; set; }
    }
}
