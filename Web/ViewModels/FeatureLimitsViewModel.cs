/*
 * Compares how many monitored entities of each type exist against an edition's per-type limits,
 * and counts how many are hidden and how many are shown. MonitorableEntitiesCounts is a dictionary
 * keyed by entity type in which every type starts at 0. GetTotalCount sums the counts from each
 * server's state into one such map. The view model then pairs that map with a limits map to build
 * one row per limited type.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Jalrivan.Common;
using Jalrivan.Entities.Monitoring.V2;

namespace Web.ViewModels
{
    public class FeatureLimitsViewModel
    {
        public FeatureLimitsViewModel(MonitorableEntitiesCounts limits, MonitorableEntitiesCounts totalEntitiesCount)
        {
            // Builds one row for each key in the limits map, looks up that type's total, and
            // orders the rows by name. The indexer lookup needs totalEntitiesCount to hold every
            // limited type, which the parameterless constructor supplies.
            EntityLimits = limits.Select(l => new EntityLimitViewModel(l.Key, totalEntitiesCount[l.Key], l.Value)).OrderBy(l => l.Name).ToImmutableList();
            HiddenCount = EntityLimits.Sum(l => l.Hidden);
            TotalCount = totalEntitiesCount.Sum(e => e.Value);
            // Displayed is derived rather than counted: with 12 entities in total and 3 hidden, 9
            // are displayed.
            DisplayedCount = TotalCount - HiddenCount;
        }

        public ImmutableList<EntityLimitViewModel> EntityLimits { get; }
        public int HiddenCount { get; }
        public int DisplayedCount { get; }
        public int TotalCount { get; }

        public static MonitorableEntitiesCounts GetTotalCount(IEnumerable<ServerViewModel> serverVms)
        {
            var totalCount = new MonitorableEntitiesCounts();

            // Servers whose state or entity collection is null add nothing.
            var entityCounts = serverVms
                .Where(s => s.State?.Entities is not null)
                .Select(s => s.State.GetEntitiesCounts());

            foreach (var entityCount in entityCounts)
            {
                // Add returns a new map, so each step reassigns totalCount instead of changing it
                // in place.
                totalCount = totalCount.Add(entityCount);
            }

            return totalCount;
        }
    }

    public class MonitorableEntitiesCounts : Dictionary<MonitorableEntityType, int>
    {
        public MonitorableEntitiesCounts()
        {
            // Every enum value is seeded with 0, so a type the factories below leave out, such as
            // TeamMember in the community limits, reads as 0 rather than missing.
            foreach (MonitorableEntityType monitorableEntityType in Enum.GetValues(typeof(MonitorableEntityType)))
            {
                this[monitorableEntityType] = 0;
            }
        }

        public MonitorableEntitiesCounts(IDictionary<MonitorableEntityType, int> values) : this()
        {
            foreach (var kvp in values)
            {
                this[kvp.Key] = kvp.Value;
            }
        }

        public static MonitorableEntitiesCounts GetCommunityEditionLimits()
        {
            return new MonitorableEntitiesCounts(new Dictionary<MonitorableEntityType, int>
            {
                [MonitorableEntityType.BuildDefinition] = 5,
                [MonitorableEntityType.ReleaseDefinition] = 2,
                [MonitorableEntityType.WorkItemQuery] = 2,
                [MonitorableEntityType.PullRequest] = 5,
                [MonitorableEntityType.Dashboard] = 0
            });
        }

        public static MonitorableEntitiesCounts GetProEditionLimits()
        {
            return new MonitorableEntitiesCounts(new Dictionary<MonitorableEntityType, int>
            {
                [MonitorableEntityType.BuildDefinition] = 100_000,
                [MonitorableEntityType.ReleaseDefinition] = 100_000,
                [MonitorableEntityType.WorkItemQuery] = 100_000,
                [MonitorableEntityType.PullRequest] = 100_000,
                [MonitorableEntityType.TeamMember] = 100_000,
                [MonitorableEntityType.Dashboard] = 100_000
            });
        }

        /// <summary>
        /// Adds each type's count into a clone and leaves both inputs unchanged. For example,
        /// {BuildDefinition 2} added to {BuildDefinition 3} gives {BuildDefinition 5}.
        /// </summary>
        public MonitorableEntitiesCounts Add(MonitorableEntitiesCounts other)
        {
            var clone = Clone();

            foreach (var kvp in other)
            {
                clone[kvp.Key] += kvp.Value;
            }

            return clone;
        }

        public MonitorableEntitiesCounts Clone()
        {
            return this.DeepCloneUsingSerialization();
        }
    }
}
