/*
 * Orders dashboard entity view models by up to three chosen fields, with the first as the main key
 * and the others as tie-breakers. Sort chains LINQ OrderBy and ThenBy, and each key comes from
 * GetSortKey, which checks the entity's runtime type and maps the field to a number or a string.
 * Status keys come from the GetStatusKey overloads, where a smaller number sorts earlier, so
 * failing or critical items come first. Time keys are negated ticks, so the ascending sort puts
 * the newest entity first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalrivan.Entities.Common.V1;
using Web.Services.Builds;
using Web.Models;

namespace Web.ViewModels
{
    public static class EntitySorter
    {
        /// <summary>
        /// Returns a deferred sequence, so keys are computed only when the caller enumerates the
        /// result, and an unsupported field throws only then. A null input gives null, not an empty
        /// sequence.
        /// </summary>
        public static IEnumerable<T> Sort<T>(IEnumerable<T> entities, EntitySortOptions options) where T : IMonitorableEntityViewModel
        {
            if (entities is null) {return null;}

            // FirstSort is always applied. When it is None every key is 0, and because OrderBy is
            // stable the input order is kept.
            var sorted = entities.OrderBy(e => GetSortKey(e, options.FirstSort));

            // A None second or third field adds no tie-breaker, so entities that are equal on the
            // earlier keys keep their input order.
            if (options.SecondSort != EntitySortField.None)
            {
                sorted = sorted.ThenBy(e => GetSortKey(e, options.SecondSort));
            }

            if (options.ThirdSort != EntitySortField.None)
            {
                sorted = sorted.ThenBy(e => GetSortKey(e, options.ThirdSort));
            }

            return sorted;
        }

        /// <summary>
        /// The kind of boxed key depends only on the field: an int for None, Type and Status, a
        /// string for Name and Category, and a long for LastChange. The as-casts are checked in the
        /// order build, release, query, pull request, and the first match decides which branch
        /// runs.
        /// </summary>
        private static object GetSortKey(IMonitorableEntityViewModel entity, EntitySortField field)
        {
            var buildVm = entity as BuildDefinitionViewModel;
            var queryVm = entity as WorkItemQueryViewModel;
            var releaseVm = entity as ReleaseDefinitionViewModel;
            var pullRequestVm = entity as PullRequestViewModel;

            if (buildVm != null)
            {
                switch (field)
                {
                    case EntitySortField.None:
                        return 0;
                    case EntitySortField.Type:
                        // Type keys rank builds 1, releases 2, queries 3 and pull requests 4. Any
                        // other entity reaches the final switch and gets 0, so it sorts ahead of
                        // all of these.
                        return 1;
                    case EntitySortField.Status:
                        return GetStatusKey(buildVm);
                    case EntitySortField.Name:
                        return buildVm.Name;
                    case EntitySortField.LastChange:
                        var lastBuild = buildVm.LastBuild;
                        // Takes the latest stage the last build reached: finish time, else start
                        // time, else queue time. A build with none of these, or a definition with
                        // no last build, falls back to DateTime.MinValue.
                        var ticks = lastBuild?.FinishTime?.Ticks ??
                                    lastBuild?.StartTime?.Ticks ??
                                    lastBuild?.QueueTime?.Ticks ??
                                    DateTime.MinValue.Ticks;
                        // Negating puts later times first in the ascending sort. DateTime.MinValue
                        // has 0 ticks, so a missing time gives key 0, which is greater than every
                        // real negated time and sorts last.
                        return -ticks;
                    case EntitySortField.Category:
                        return buildVm.Category;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(field), field, null);
                }
            }

            if (releaseVm != null)
            {
                switch (field)
                {
                    case EntitySortField.None:
                        return 0;
                    case EntitySortField.Type:
                        return 2;
                    case EntitySortField.Status:
                        return GetStatusKey(releaseVm);
                    case EntitySortField.Name:
                        return releaseVm.Name;
                    case EntitySortField.LastChange:
                        // Uses the last release's change date. With no last release the key is 0,
                        // and the definition sorts after all dated ones.
                        var ticks = releaseVm.LastRelease?.LastChangeDate.Ticks ?? DateTime.MinValue.Ticks;
                        return -ticks;
                    case EntitySortField.Category:
                        return releaseVm.Category;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(field), field, null);
                }
            }

            if (queryVm != null)
            {
                switch (field)
                {
                    case EntitySortField.None:
                        return 0;
                    case EntitySortField.Type:
                        return 3;
                    case EntitySortField.Status:
                        return GetStatusKey(queryVm);
                    case EntitySortField.Name:
                        return queryVm.Name;
                    case EntitySortField.LastChange:
                        // Takes the newest LastChange among the query's work items. A null or
                        // empty work-item list gives key 0, which puts the query last.
                        var lastChange = queryVm.WorkItems?.OrderByDescending(w => w.LastChange).FirstOrDefault()?.LastChange.Ticks ?? DateTime.MinValue.Ticks;
                        return -lastChange;
                    case EntitySortField.Category:
                        return queryVm.Category;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(field), field, null);
                }
            }

            if (pullRequestVm != null)
            {
                switch (field)
                {
                    case EntitySortField.None:
                        return 0;
                    case EntitySortField.Type:
                        return 4;
                    case EntitySortField.Status:
                        return GetStatusKey(pullRequestVm);
                    case EntitySortField.Name:
                        return pullRequestVm.Name;
                    case EntitySortField.LastChange:
                        // Pull requests use their creation time, so the most recently created
                        // comes first.
                        return -pullRequestVm.Created.Ticks;
                    case EntitySortField.Category:
                        return pullRequestVm.Category;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(field), field, null);
                }
            }

            // Other types (team members) give keys of the same kinds, so they sort among the others.
            return field switch
            {
                EntitySortField.Name => entity.Name,
                EntitySortField.LastChange => -entity.LastChange.Ticks,
                EntitySortField.Category => entity.Category,
                _ => 0,
            };
        }

        /// <summary>
        /// All GetStatusKey overloads share one number scale, so mixed lists interleave. A Critical
        /// query (100) comes before a failed build (120), which comes before a canceled release
        /// (130). Entities that reach the final switch in GetSortKey get Status key 0 and come
        /// before all of them.
        /// </summary>
        private static int GetStatusKey(BuildDefinitionViewModel vm)
        {
            // A definition that has never built gets 800, after every build status.
            if (vm.LastBuild is null) {return 800;}

            switch (vm.LastBuild.Status)
            {
                case BuildStatus.Failed:
                    return 120;
                case BuildStatus.Canceled:
                    return 130;
                case BuildStatus.PartiallySucceeded:
                    return 220;
                case BuildStatus.Running:
                    return 420;
                case BuildStatus.Queued:
                    return 450;
                case BuildStatus.Succeeded:
                    return 460;
                // None and any unlisted status share 520, after succeeded builds but before
                // definitions with no build.
                case BuildStatus.None:
                default:
                    return 520;
            }
        }

        private static int GetStatusKey(ReleaseDefinitionViewModel vm)
        {
            // A definition with no release gets 900, the highest status key, so it sorts last of
            // all.
            if (vm.LastRelease is null) {return 900;}

            switch (vm.LastRelease.Status)
            {
                // Failed, canceled and rejected releases share the key 130, the same as a canceled
                // build.
                case ReleaseStatus.Failed:
                case ReleaseStatus.Canceled:
                case ReleaseStatus.Rejected:
                    return 130;
                case ReleaseStatus.PartiallySucceeded:
                    return 230;
                case ReleaseStatus.PendingApproval:
                    return 330;
                case ReleaseStatus.InProgress:
                    return 430;
                case ReleaseStatus.Succeeded:
                    return 470;
                case ReleaseStatus.Queued:
                    return 475;
                case ReleaseStatus.None:
                case ReleaseStatus.Scheduled:
                default:
                    return 530;
            }
        }

        private static int GetStatusKey(WorkItemQueryViewModel vm)
        {
            // Queries have no run status, so their Severity maps straight onto the scale: Critical
            // 100, Warning 300, and Info or any other value 400.
            switch (vm.Severity)
            {
                case Jalrivan.Entities.Severity.Critical:
                    return 100;
                case Jalrivan.Entities.Severity.Warning:
                    return 300;
                case Jalrivan.Entities.Severity.Info:
                default:
                    return 400;
            }
        }

        /// <summary>
        /// Pull requests use the same severity mapping. An incoming request the user approved is
        /// Info (400); all others are Warning (300).
        /// </summary>
        private static int GetStatusKey(PullRequestViewModel vm)
        {
            switch (vm.Severity)
            {
                case Jalrivan.Entities.Severity.Critical:
                    return 100;
                case Jalrivan.Entities.Severity.Warning:
                    return 300;
                case Jalrivan.Entities.Severity.Info:
                default:
                    return 400;
            }
        }
    }
}
