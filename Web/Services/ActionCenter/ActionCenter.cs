using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Microsoft.AspNetCore.Authentication;
using Web.ViewModels;
using Web.ViewModels.Dashboard;
using Web.ViewModels.V3;

namespace Web.Services.ActionCenter
{
    /// <summary>
    /// Fills a dashboard's entity list panel: an entity is shown when one of the panel's rules has
    /// it in the rule's entity group and its filter matches. The entities are the modules' ones
    /// within the subscription's edition limits.
    /// </summary>
    public class ActionCenter : IActionCenter
    {
        private readonly IServerCollectionManager serverCollectionManager;
        private readonly ISubscriptionManager subscriptionManager;
        private readonly IEntityRuleFilter entityRuleFilter;
        private readonly ISystemClock clock;

        public ActionCenter(IServerCollectionManager serverCollectionManager, ISubscriptionManager subscriptionManager,
            IEntityRuleFilter entityRuleFilter, ISystemClock clock)
        {
            this.serverCollectionManager = serverCollectionManager;
            this.subscriptionManager = subscriptionManager;
            this.entityRuleFilter = entityRuleFilter;
            this.clock = clock;
        }

        public async Task<EntityListPanelViewModel> GetActionPanel(DashboardSettings dashboardSettings, EntityListPanelSettings panelSettings)
        {
            var groups = GetEntityGroups(dashboardSettings);
            var context = new EntityFilterContext(this.clock);
            var entities = (await GetEntities())
                .Where(e => panelSettings.Rules.Any(r => Evaluate(e, r, groups, context).Matched));

            return new EntityListPanelViewModel(panelSettings.Id, panelSettings.Name, panelSettings.Mode, entities);
        }

        /// <summary>
        /// One result per entity of the modules, with every rule's verdict on it; IsVisible says
        /// whether GetActionPanel shows it.
        /// </summary>
        public async Task<List<ItemInspectionResult>> InspectPanelItemsAsync(DashboardSettings dashboardSettings, EntityListPanelSettings panelSettings)
        {
            var groups = GetEntityGroups(dashboardSettings);
            var context = new EntityFilterContext(this.clock);
            return (await GetEntities()).Select(entity =>
            {
                var evaluations = panelSettings.Rules.Select(rule =>
                {
                    var result = Evaluate(entity, rule, groups, context);
                    var groupName = dashboardSettings.EntityGroups.FirstOrDefault(g => g.Id == rule.EntityGroupId)?.Name;
                    return new RuleEvaluationResult { RuleName = groupName, Matched = result.Matched, Reason = result.Reason };
                }).ToList();

                return new ItemInspectionResult
                {
                    Id = entity.Uri.ToString(),
                    Name = entity.UniqueName,
                    Type = entity.Type,
                    Severity = entity.Severity,
                    LastChange = entity.LastChange,
                    Status = entity.StatusMessage,
                    ActionUrl = entity.WebUrl,
                    IsVisible = evaluations.Any(e => e.Matched),
                    Evaluations = evaluations
                };
            }).ToList();
        }

        private async Task<IEnumerable<MonitorableEntityViewModelBase>> GetEntities()
        {
            var servers = await DashboardService.GetServerViewModels(this.serverCollectionManager);
            return DashboardService.ApplyLimits(servers, this.subscriptionManager.SubscriptionInfo)
                .Where(s => s.State != null)
                .SelectMany(s => s.State.Entities);
        }

        private FilterEvaluationResult Evaluate(MonitorableEntityViewModelBase entity, ActionRuleSettings rule,
            Dictionary<Guid, HashSet<EntityUri>> groups, EntityFilterContext context)
        {
            // An entity belongs to a group when the group tracks it or one of its ancestors, e.g. a
            // branch through its build definition.
            if (!groups.TryGetValue(rule.EntityGroupId, out var groupUris) || !entity.Uri.GetSelfWithAncestors().Any(groupUris.Contains))
            {
                return FilterEvaluationResult.NoMatch("Entity is not in the rule's entity group");
            }

            return this.entityRuleFilter.EvaluateFilter(entity, rule, context);
        }

        /// <summary>
        /// The URIs each entity group tracks: build, release and work item query definitions by
        /// id, and the team member and pull request sections as a whole.
        /// </summary>
        private static Dictionary<Guid, HashSet<EntityUri>> GetEntityGroups(DashboardSettings dashboardSettings)
        {
            var groups = new Dictionary<Guid, HashSet<EntityUri>>();
            foreach (var group in dashboardSettings.EntityGroups)
            {
                var uris = new HashSet<EntityUri>();
                foreach (var server in group.MonitoringSettings)
                {
                    foreach (var space in server.Spaces)
                    {
                        var spaceUri = server.ServerUri.AddSpace(space.Id);
                        uris.UnionWith(Tracked(space.BuildDefinitions).Select(s => spaceUri.AddBuildDefinitionSection().AddBuildDefinition(s.Id)));
                        uris.UnionWith(Tracked(space.ReleaseDefinitions).Select(s => spaceUri.AddReleaseDefinitionSection().AddReleaseDefinition(s.Id)));
                        uris.UnionWith(Tracked(space.WorkItemQueries).Select(s => spaceUri.AddWorkItemQuerySection().AddWorkItemQuery(s.Id)));
                        uris.UnionWith(Tracked(space.TeamMembers).Select(_ => spaceUri.AddTeamMemberSection()));
                        uris.UnionWith(Tracked(new[] { space.PullRequest }).Select(_ => spaceUri.AddPullRequestSection()));
                    }
                }

                groups[group.Id] = uris;
            }

            return groups;
        }

        private static IEnumerable<MonitorableEntitySettings> Tracked(IEnumerable<MonitorableEntitySettings> settings)
        {
            return settings?.Where(s => s?.IsTracked == true) ?? Enumerable.Empty<MonitorableEntitySettings>();
        }
    }
}
