/*
 * Build definition settings whose merge applies the shared monitorable merge and then combines the
 * branch settings of both sides.
 */
using System.Collections.Generic;

namespace Jalrivan.Entities.Monitoring.V2
{
	public class BuildDefinitionMonitoringSettings : MonitorableEntitySettings
	{
		public List<BuildBranchMonitoringSettings> Branches { get; set; }

		public BuildDefinitionMonitoringSettings Merge(BuildDefinitionMonitoringSettings other)
		{
			var m = new BuildDefinitionMonitoringSettings();
			MergeTo(other, m);
			// Branches from both sides are joined by Id, and a null list on either side counts as
			// empty.
			m.Branches = MergeById(Branches, other.Branches);
			return m;
		}

		protected override EntitySettings Merge(EntitySettings other)
		{
			return Merge((BuildDefinitionMonitoringSettings) other);
		}
	}
}
