using Jalrivan.Entities.Connector.V1;

namespace Web.Models.Travis
{
    public class TravisConnectionSettingsModel : ConnectionSettingsModelBase
    {
        public TravisServerType ServerType { get; set; }
    }
}
