/*
 * Decides whether a monitored entity satisfies an action rule and, when it does not, says why.
 * EvaluateFilter first applies the rule's common severity bounds, then picks the one type-specific
 * check whose filter is set on the rule and whose view model type the entity has. The build,
 * release and pull request checks share the LastActivitySince window, which they turn into a
 * cutoff by subtracting it from the context clock's current UTC time. Each Matches method returns
 * only the Matched flag of its Evaluate counterpart, dropping the reason.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using Jalrivan.Entities.ActionCenter.V1;
using Web.Models;
using Web.ViewModels;

namespace Web.Services.ActionCenter;

public class EntityRuleFilter : IEntityRuleFilter
{
    /// <inheritdoc />
    public FilterEvaluationResult EvaluateFilter(
        MonitorableEntityViewModelBase entity, 
        ActionRuleSettings rule, 
        EntityFilterContext context)
    {
        // Severity runs before any type check, so an out-of-range entity reports its severity
        // reason, not a type mismatch.
        var baseResult = this.EvaluateFilterBase(entity, rule.CommonEntityFilter);
        if (!baseResult.Matched)
        {
            return baseResult;
        }
        
        // A rule whose filter does not fit the entity's type falls through to the next check; a
        // rule with no fitting filter never matches, even when severity passed.
        if (rule.BuildFilter != null && entity is BuildDefinitionViewModel buildDefinition)
        {
            return EvaluateBuildFilter(buildDefinition, rule.CommonEntityFilter, rule.BuildFilter, context);
        }
        
        if (rule.ReleaseFilter != null && entity is ReleaseDefinitionViewModel releaseDefinition)
        {
            return EvaluateReleaseFilter(releaseDefinition, rule.CommonEntityFilter, rule.ReleaseFilter, context);
        }

        if (rule.WorkItemFilter != null && entity is WorkItemQueryViewModel workItemQuery)
        {
            return EvaluateWorkItemQueryFilter(workItemQuery, rule.CommonEntityFilter, rule.WorkItemFilter, context);
        }

        if (rule.PullRequestFilter != null && entity is PullRequestViewModel pullRequest)
        {
            return EvaluatePullRequestFilter(pullRequest, rule.CommonEntityFilter, rule.PullRequestFilter, context);
        }

        return FilterEvaluationResult.NoMatch("Entity type does not match any filter type");
    }

    /// <inheritdoc />
    public bool MatchesFilter(MonitorableEntityViewModelBase entity, ActionRuleSettings rule, EntityFilterContext context)
    {
        return this.EvaluateFilter(entity, rule, context).Matched;
    }

    private FilterEvaluationResult EvaluateFilterBase(IMonitorableEntityViewModel entity, CommonEntityFilter entityFilter)
    {
        // Both bounds are optional and inclusive: with MinSeverity 2 and MaxSeverity 4, severities
        // 2 and 4 pass while 1 and 5 fail.
        if (entityFilter.MinSeverity.HasValue && entity.Severity < entityFilter.MinSeverity.GetValueOrDefault())
        {
            return FilterEvaluationResult.NoMatch($"Severity {entity.Severity} is below minimum required severity {entityFilter.MinSeverity}");
        }

        if (entityFilter.MaxSeverity.HasValue && entity.Severity > entityFilter.MaxSeverity.GetValueOrDefault())
        {
            return FilterEvaluationResult.NoMatch($"Severity {entity.Severity} is above maximum allowed severity {entityFilter.MaxSeverity}");
        }

        return FilterEvaluationResult.Match();
    }

    private bool MatchesFilterBase(IMonitorableEntityViewModel entity, CommonEntityFilter entityFilter)
    {
        return this.EvaluateFilterBase(entity, entityFilter).Matched;
    }

    private FilterEvaluationResult EvaluateBuildFilter(
        BuildDefinitionViewModel buildDefinition, 
        CommonEntityFilter commonEntityFilter, 
        BuildFilter buildFilter, 
        EntityFilterContext context)
    {
        var builds = buildDefinition.Builds;
        if (commonEntityFilter.LastActivitySince.HasValue)
        {
            // With now 12:00 UTC and a two-hour window the cutoff is 10:00; a build dated 09:30 is
            // dropped unless it is still running or queued.
            var earliestTime = context.Clock.UtcNow.Subtract(commonEntityFilter.LastActivitySince.Value);
            builds = builds
                .Where(b => 
                    ((DateTimeOffset?)b.Date ?? DateTimeOffset.MinValue) >= earliestTime || 
                    b.IsRunningOrQueued)
                .ToImmutableList();
            if (builds.Count == 0)
            {
                return FilterEvaluationResult.NoMatch($"No builds found since {commonEntityFilter.LastActivitySince.Value} ago");
            }
        }

        // When a window is set, this only looks at builds that survived it, so an old build by the
        // current user does not count.
        if (buildFilter.OnlyMyBuilds && !builds.Any(b => b.IsTriggeredByCurrentUser))
        {
            return FilterEvaluationResult.NoMatch("No builds found that were triggered by the current user");
        }

        // Definitions with no branch name or one of the reserved branch ids bypass the branch
        // regex entirely and so pass it whatever the pattern.
        var isBuildDefinitionNotBranchedBuild =
            string.IsNullOrEmpty(buildDefinition.BranchName)
            || buildDefinition.BranchName is BuildBranchState.AllBranchesId
                or BuildBranchState.DefaultBranchId
                or BuildBranchState.UnknownBranchId;

        if (buildFilter.BranchFilterRegex != null && !isBuildDefinitionNotBranchedBuild)
        {
            // IsMatch is case-insensitive and finds the pattern anywhere unless it is anchored, so
            // "release" matches "refs/heads/Release/1.0"; inverting then turns that match into an
            // exclusion.
            var isMatch = Regex.IsMatch(buildDefinition.BranchName, buildFilter.BranchFilterRegex, RegexOptions.IgnoreCase);
            if (buildFilter.InvertBranchFilterRegex)
            {
                isMatch = !isMatch;
            }

            if (!isMatch)
            {
                var verb = buildFilter.InvertBranchFilterRegex ? "excluded" : "included";
                return FilterEvaluationResult.NoMatch($"Branch name '{buildDefinition.BranchName}' is not {verb} by the branch filter '{buildFilter.BranchFilterRegex}'");
            }
        }

        return FilterEvaluationResult.Match();
    }

    private bool MatchesBuildFilter(
        BuildDefinitionViewModel buildDefinition, 
        CommonEntityFilter commonEntityFilter, 
        BuildFilter buildFilter, 
        EntityFilterContext context)
    {
        return this.EvaluateBuildFilter(buildDefinition, commonEntityFilter, buildFilter, context).Matched;
    }

    private FilterEvaluationResult EvaluatePullRequestFilter(
        PullRequestViewModel pr, 
        CommonEntityFilter commonEntityFilter, 
        PullRequestFilter filter, 
        EntityFilterContext context)
    {
        // The comparison is strict, so a pull request changed exactly at the cutoff still passes.
        if (commonEntityFilter.LastActivitySince.HasValue && pr.LastChange < context.Clock.UtcNow.Subtract(commonEntityFilter.LastActivitySince.Value))
        {
            return FilterEvaluationResult.NoMatch($"Pull request last changed at {pr.LastChange}, which is before the required {commonEntityFilter.LastActivitySince.Value} ago");
        }

        // Arms are tried in order: Unknown fails first, the guarded arms reject a mode whose
        // condition does not hold, the combined arm accepts whatever is left of those two modes,
        // and any other mode value falls to the final no-match.
        return filter.Mode switch
        {
            PullRequestFilterMode.Unknown => FilterEvaluationResult.NoMatch("Unknown pull request filter mode"),
            PullRequestFilterMode.NeedsAttention when pr.NeedsAttention == false => FilterEvaluationResult.NoMatch("Pull request does not need attention"),
            PullRequestFilterMode.Outgoing when pr.IsOutgoing == false => FilterEvaluationResult.NoMatch("Pull request is not outgoing"),
            PullRequestFilterMode.NeedsAttention or PullRequestFilterMode.Outgoing => FilterEvaluationResult.Match(),
            _ => FilterEvaluationResult.NoMatch($"Unsupported pull request filter mode: {filter.Mode}")
        };
    }

    private bool MatchesPullRequestFilter(
        PullRequestViewModel pr, 
        CommonEntityFilter commonEntityFilter, 
        PullRequestFilter filter, 
        EntityFilterContext context)
    {
        return this.EvaluatePullRequestFilter(pr, commonEntityFilter, filter, context).Matched;
    }

    private FilterEvaluationResult EvaluateReleaseFilter(
        ReleaseDefinitionViewModel releaseDefinition, 
        CommonEntityFilter commonEntityFilter, 
        ReleaseFilter filter,
        EntityFilterContext context)
    {
        var releases = releaseDefinition.Releases;
        if (commonEntityFilter.LastActivitySince.HasValue)
        {
            var earliestTime = context.Clock.UtcNow.Subtract(commonEntityFilter.LastActivitySince.Value);
            // Unlike builds, releases have no exception for in-progress work; only LastChangeDate
            // against the cutoff decides.
            releases = releases
                .Where(b => b.LastChangeDate >= earliestTime)
                .ToImmutableList();
            
            if (releases.Count == 0)
            {
                return FilterEvaluationResult.NoMatch($"No releases found since {commonEntityFilter.LastActivitySince.Value} ago");
            }
        }

        return FilterEvaluationResult.Match();
    }

    private bool MatchesReleaseFilter(
        ReleaseDefinitionViewModel releaseDefinition, 
        CommonEntityFilter commonEntityFilter, 
        ReleaseFilter filter,
        EntityFilterContext context)
    {
        return this.EvaluateReleaseFilter(releaseDefinition, commonEntityFilter, filter, context).Matched;
    }
    
    private FilterEvaluationResult EvaluateWorkItemQueryFilter(
        WorkItemQueryViewModel workItemQuery, 
        CommonEntityFilter commonEntityFilter, 
        WorkItemFilter filter,
        EntityFilterContext context)
    {
        // Work item queries add no conditions of their own, so one that passed the severity bounds
        // matches.
        return FilterEvaluationResult.Match();
    }

    private bool MatchesWorkItemQueryFilter(
        WorkItemQueryViewModel workItemQuery, 
        CommonEntityFilter commonEntityFilter, 
        WorkItemFilter filter,
        EntityFilterContext context)
    {
        return this.EvaluateWorkItemQueryFilter(workItemQuery, commonEntityFilter, filter, context).Matched;
    }
}
