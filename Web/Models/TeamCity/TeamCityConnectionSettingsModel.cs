using Jalrivan.Entities.Connector.V1;

namespace Web.Models.TeamCity
{
    public class TeamCityConnectionSettingsModel : PasswordConnectionSettingsModel<TeamCityConnectionSettingsModel>
    {
        public CredentialsType CredentialsType { get; set; }
    }
}
