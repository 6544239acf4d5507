/*
 * Describes how many entities of one monitorable type exist against a display limit, with a
 * readable type name from a fixed table. A type missing from the table makes the constructor throw
 * KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using Jalrivan.Entities.Monitoring.V2;

namespace Web.ViewModels
{
    public class EntityLimitViewModel
    {
        private static readonly Dictionary<MonitorableEntityType, string> TypeNames = new Dictionary<MonitorableEntityType, string>
        {
            { MonitorableEntityType.BuildDefinition, "Builds" },
            { MonitorableEntityType.PullRequest, "Pull requests" },
            { MonitorableEntityType.ReleaseDefinition, "Releases" },
            { MonitorableEntityType.WorkItemQuery, "Work item queries" },
            { MonitorableEntityType.WorkItem, "Work items" },
            { MonitorableEntityType.TeamMember, "Team status" },
            { MonitorableEntityType.Dashboard, "Dashboards" },
        };

        public EntityLimitViewModel(MonitorableEntityType type, int current, int limit)
        {
            Id = type.ToString();
            Name = TypeNames[type];
            Current = current;
            Limit = limit;
        }

        public string Id { get; }

        public string Name { get; }

        public int Current { get; }

        public int Limit { get; }

        /// <summary>
        /// The count above the limit, never negative. Current 12 with limit 10 gives 2; current 7
        /// gives 0.
        /// </summary>
        public int Hidden => Math.Max(Current - Limit, 0);
    }
}
