/*
 * Pull request settings whose merge ORs the incoming and outgoing flags on top of the shared
 * monitorable merge.
 */
namespace Jalrivan.Entities.Monitoring.V2
{
	public class PullRequestMonitoringSettings : MonitorableEntitySettings
	{
		public bool Incoming { get; set; }
		public bool Outgoing { get; set; }

		public PullRequestMonitoringSettings Merge(PullRequestMonitoringSettings other)
		{
			var m = new PullRequestMonitoringSettings();
			MergeTo(other, m);
			// If either side enables a direction, the result enables it too.
			m.Incoming = Incoming || other.Incoming;
			m.Outgoing = Outgoing || other.Outgoing;
			return m;
		}

		protected override EntitySettings Merge(EntitySettings other)
		{
			return Merge((PullRequestMonitoringSettings) other);
		}
	}
}
