/*
 * Release definition settings adding no fields of their own, so merging produces a new instance
 * filled only by the shared monitorable merge of id, name, category and tracked flag.
 */
namespace Jalrivan.Entities.Monitoring.V2
{
	public class ReleaseDefinitionMonitoringSettings : MonitorableEntitySettings
	{
		public ReleaseDefinitionMonitoringSettings Merge(ReleaseDefinitionMonitoringSettings other)
		{
			var m = new ReleaseDefinitionMonitoringSettings();
			MergeTo(other, m);
			return m;
		}

		protected override EntitySettings Merge(EntitySettings other)
		{
			return Merge((ReleaseDefinitionMonitoringSettings) other);
		}
	}
}
