namespace Web.Services
{
    /// <summary>
    /// Per-branch monitoring settings nested under a build definition.
    /// </summary>
    public class BuildBranchMonitoringSettings : MonitorableEntitySettings
    {
        public BuildBranchMonitoringSettings()
        {
        }
    }
}
