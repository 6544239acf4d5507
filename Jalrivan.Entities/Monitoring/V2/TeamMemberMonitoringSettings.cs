/*
 * Team member settings with no fields of their own, so merging builds a new instance from the
 * shared monitorable merge only.
 */
namespace Jalrivan.Entities.Monitoring.V2
{
	public class TeamMemberMonitoringSettings : MonitorableEntitySettings
	{
		public TeamMemberMonitoringSettings Merge(TeamMemberMonitoringSettings other)
		{
			var m = new TeamMemberMonitoringSettings();
			MergeTo(other, m);
			return m;
		}

		protected override EntitySettings Merge(EntitySettings other)
		{
			return Merge((TeamMemberMonitoringSettings) other);
		}
	}
}
