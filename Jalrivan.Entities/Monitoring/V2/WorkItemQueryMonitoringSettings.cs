/*
 * Work item query settings with query text, severity, a user-defined flag and a mode, where
 * merging logs a warning when severity or mode differ.
 */
using NLog;

namespace Jalrivan.Entities.Monitoring.V2
{
	public class WorkItemQueryMonitoringSettings : MonitorableEntitySettings
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		public string Query { get; set; }
		public Severity Severity { get; set; } = Severity.Info;
		public bool IsUserDefined { get; set; }
		public WorkItemQueryMode Mode { get; set; }

		public WorkItemQueryMonitoringSettings Merge(WorkItemQueryMonitoringSettings other)
		{
			var m = new WorkItemQueryMonitoringSettings();
			MergeTo(other, m);
			// The receiver's query wins unless it is null, and the user-defined flag is set if
			// either side sets it.
			m.Query         = Query ?? other.Query;
			m.IsUserDefined = IsUserDefined || other.IsUserDefined;
			if (other.Severity != Severity || other.Mode != Mode)
			{
				Log.Warn("Work item query '{Id}' has different settings in different panels. Settings from one panel will be used on all other panels. " +
				         "SeverityDiff: {SeverityDiff}, " +
				         "ModeDiff: {ModeDiff}",
					Id,
					other.Severity != Severity, 
					other.Mode != Mode);
			}
			// On a mismatch the receiver's severity and mode are kept, so a receiver at Info keeps
			// Info whatever the other side holds.
			m.Severity      = Severity;
			m.Mode          = Mode;
			return m;
		}

		protected override EntitySettings Merge(EntitySettings other)
		{
			return Merge((WorkItemQueryMonitoringSettings) other);
		}
	}
}
