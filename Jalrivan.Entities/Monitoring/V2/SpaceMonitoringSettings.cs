/*
 * Space-level settings grouping build definitions, work item queries, release definitions, team
 * members and one pull request setting. Merging joins each list by id and combines the pull
 * request settings, while GetAllMonitorableSettings flattens every monitorable child into one lazy
 * sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jalrivan.Entities.Monitoring.V2
{
	public class SpaceMonitoringSettings : EntitySettings
	{
		public string Category { get; set; }

		public List<BuildDefinitionMonitoringSettings> BuildDefinitions { get; set; }

		public List<WorkItemQueryMonitoringSettings> WorkItemQueries { get; set; }

		public List<ReleaseDefinitionMonitoringSettings> ReleaseDefinitions { get; set; }

		public List<TeamMemberMonitoringSettings> TeamMembers { get; set; }

		public PullRequestMonitoringSettings PullRequest { get; set; }

		public SpaceMonitoringSettings Merge(SpaceMonitoringSettings other)
		{
			var m = new SpaceMonitoringSettings();
			// Copies the receiver's Id and Name, and Category is then taken from the receiver too,
			// not from the other side.
			MergeTo(other, m);
			m.Category           = Category;
			m.BuildDefinitions   = MergeById(BuildDefinitions, other.BuildDefinitions);
			m.WorkItemQueries    = MergeById(WorkItemQueries, other.WorkItemQueries);
			m.ReleaseDefinitions = MergeById(ReleaseDefinitions, other.ReleaseDefinitions);
			m.TeamMembers        = MergeById(TeamMembers, other.TeamMembers);
			// A pull request setting present on one side only is reused by reference, not copied.
			// When both sides have one they are merged, and when both are null it stays null.
			if (PullRequest != null && other.PullRequest == null)
			{
				m.PullRequest = PullRequest;
			}
			else if (PullRequest == null && other.PullRequest != null)
			{
				m.PullRequest = other.PullRequest;
			}
			else if (PullRequest != null && other.PullRequest != null)
			{
				m.PullRequest = PullRequest.Merge(other.PullRequest);
			}

			return m;
		}

		public IEnumerable<MonitorableEntitySettings> GetAllMonitorableSettings()
		{
			// The lists are concatenated lazily in build, release, query, team member, then pull
			// request order, and null lists are skipped.
			var all = Enumerable.Empty<MonitorableEntitySettings>();
			if (BuildDefinitions != null)
			{
				all = all.Concat(BuildDefinitions);
			}

			if (ReleaseDefinitions != null)
			{
				all = all.Concat(ReleaseDefinitions);
			}

			if (WorkItemQueries != null)
			{
				all = all.Concat(WorkItemQueries);
			}

			if (TeamMembers != null)
			{
				all = all.Concat(TeamMembers);
			}

			if (PullRequest != null)
			{
				all = all.Concat(new[] {PullRequest});
			}

			return all;
		}

		protected override EntitySettings Merge(EntitySettings other)
		{
			return Merge((SpaceMonitoringSettings) other);
		}
	}
}
