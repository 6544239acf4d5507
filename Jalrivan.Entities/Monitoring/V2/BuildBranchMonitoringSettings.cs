/*
 * Settings for monitoring a build branch, whose Merge returns a merged copy that keeps this
 * subclass type.
 */
namespace Jalrivan.Entities.Monitoring.V2
{
    public class BuildBranchMonitoringSettings : MonitorableEntitySettings
    {
        public BuildBranchMonitoringSettings()
        {
        }

        protected override EntitySettings Merge(EntitySettings other)
        {
            var m = new BuildBranchMonitoringSettings();
            // A fresh instance is filled from other by the base MergeTo, so neither input object
            // is changed here.
            MergeTo(other, m);
            return m;
        }
    }
}
