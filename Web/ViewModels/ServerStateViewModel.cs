/*
 * Builds the dashboard view of one server by joining its live state, metadata, monitoring settings
 * and team state for every space. The constructor stores those inputs, then BuildEntitiesList
 * turns each space into view models: one per build definition branch, plus work item queries,
 * release definitions, team members and pull requests. It sorts them, and
 * UpdatePropertiesBasedOnEntities rolls them up into Severity and NeedsAttention. The private
 * fields must be set before BuildEntitiesList runs, because it and its helpers read them.
 * ApplyLimits copies those fields into a new instance and keeps only the entities that fit a
 * per-type budget. GetEntitiesCounts counts entities the same way ApplyLimits charges that budget.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Common.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using NLog;
using Web.Models;
using Web.Services;
using Web.Services.ActionCenter;

namespace Web.ViewModels
{
    /// <summary>
    /// Root of a tree of entity view models. Its own Severity and NeedsAttention are derived from
    /// the entities under it.
    /// </summary>
    public class ServerStateViewModel : EntityViewModelBase
    {
        /// <summary>
        /// Writes warnings about spaces and entities that are skipped. Each warning goes through
        /// LogOnce with a one-hour span.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public DashboardContext DashboardContext { get; }

        /// <summary>
        /// The display name is the monitoring settings name when set, otherwise the metadata name.
        /// The uri is the server type uri extended with the server id.
        /// </summary>
        public ServerStateViewModel(
            ServerState state,
            ServerMetadata metadata,
            ServerMonitoringSettings monitoringSettings,
            TeamState teamState,
            EntityStatesDictionary entityLocalStates,
            EntitySortOptions entitySortOptions,
            bool hideMyWorkItemChanges,
            BranchTrackingSettings branchTrackingSettings,
            DashboardContext dashboardContext)
            : base(
                metadata.Id,
                monitoringSettings.Name ?? metadata.Name,
                metadata.WebUrl,
                new ServerTypeUri(metadata.ServerType).AddServer(metadata.Id))
        {
            if (entitySortOptions == null)
            {
                throw new ArgumentNullException(nameof(entitySortOptions));
            }

            DashboardContext = dashboardContext;
            // These fields are assigned before the entity list is built, because BuildEntitiesList
            // and its helpers read them through this.
            this.state = state ?? throw new ArgumentNullException(nameof(state));
            this.metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
            this.monitoringSettings = monitoringSettings ?? throw new ArgumentNullException(nameof(monitoringSettings));
            this.teamState = teamState ?? throw new ArgumentNullException(nameof(teamState));
            this.entityLocalStates = entityLocalStates ?? throw new ArgumentNullException(nameof(entityLocalStates));
            this.entitySortOptions = entitySortOptions ?? throw new ArgumentNullException(nameof(entitySortOptions));
            this.hideMyWorkItemChanges = hideMyWorkItemChanges;
            CurrentUser = metadata.CurrentUser;

            // Building the list also has a side effect: HiddenBranchesCount goes up for every
            // untracked branch that is skipped.
            Entities = BuildEntitiesList(branchTrackingSettings).ToImmutableList();
            // Must run after Entities is assigned, since both rolled-up properties are computed
            // from it.
            UpdatePropertiesBasedOnEntities();
        }

        /// <summary>
        /// Used only by ApplyLimits. It sets just the base values, and ApplyLimits fills in the
        /// fields and Entities afterwards.
        /// </summary>
        private ServerStateViewModel(string id, string name, string webUrl, EntityUri uri) : base(id, name, webUrl, uri)
        {
        }

        /// <summary>
        /// Inputs kept from construction so that ApplyLimits can hand the same objects to the
        /// trimmed copy.
        /// </summary>
        private EntityStatesDictionary entityLocalStates;
        private EntitySortOptions entitySortOptions;
        private bool hideMyWorkItemChanges;
        private ServerMetadata metadata;
        private ServerMonitoringSettings monitoringSettings;
        private TeamState teamState;
        private ServerState state;

        /// <summary>
        /// Yields the server first, then each entity followed by its own descendants, in the order
        /// of Entities.
        /// </summary>
        public override IEnumerable<EntityViewModelBase> GetEntityWithDescendants()
        {
            yield return this;
            foreach (EntityViewModelBase se in Entities.SelectMany(se => se.GetEntityWithDescendants()))
            {
                yield return se;
            }
        }

        public Severity Severity { get; private set; }
        public bool NeedsAttention { get; private set; }

        /// <summary>
        /// Takes the highest severity among entities that need attention. If that is Ok, the server
        /// does not need attention and takes the highest severity of the other entities. Otherwise
        /// it needs attention at that severity, even when an entity without attention ranks higher.
        /// </summary>
        private void UpdatePropertiesBasedOnEntities()
        {
            // DefaultIfEmpty stops Max from throwing on an empty selection and yields
            // default(Severity) instead. Max compares the enum's underlying values.
            var maxSeverityOfNeedsAttention = Entities.Where(e => e.NeedsAttention).Select(e => e.Severity).DefaultIfEmpty().Max();
            var maxSeverityOfRestOfEntities = Entities.Where(e => !e.NeedsAttention).Select(e => e.Severity).DefaultIfEmpty().Max();
            if (maxSeverityOfNeedsAttention == Severity.Ok)
            {
                NeedsAttention = false;
                Severity = maxSeverityOfRestOfEntities;
            }
            else
            {
                NeedsAttention = true;
                Severity = maxSeverityOfNeedsAttention;
            }
        }

        /// <summary>
        /// Returns a copy holding only the entities that fit remainingItems. The caller's counts
        /// object is decremented in place, so afterwards it shows the budget this server left
        /// unused.
        /// </summary>
        public ServerStateViewModel ApplyLimits(
            MonitorableEntitiesCounts remainingItems)
        {
            // The copy starts with only the base identity values; the fields are copied further
            // down.
            ServerStateViewModel result = new ServerStateViewModel(
                this.Id,
                this.Name,
                this.WebUrl,
            this.Uri);

            List<MonitorableEntityViewModelBase> newList = new List<MonitorableEntityViewModelBase>();
            var uris = new HashSet<EntityUri>();
            // Entities are walked in Id order, so which ones survive the budget does not depend on
            // the display sort. The display order is restored at the end.
            foreach (var entity in Entities.OrderBy(e => e.Id))
            {
                EntityUri uri;
                // Picks the uri the budget is charged against. For a build definition branch this
                // is its parent build definition uri, so all branches of one definition share a
                // single charge.
                switch (entity.Type)
                {
                    case MonitorableEntityType.BuildDefinition:
                        var buildDefinition = (BuildDefinitionViewModel)entity;
                        uri = buildDefinition.Uri.GetAncestorOfType<BuildDefinitionUri>();
                        break;
                    case MonitorableEntityType.WorkItemQuery:
                        var workItemQuery = (WorkItemQueryViewModel)entity;
                        uri = workItemQuery.Uri;
                        break;
                    case MonitorableEntityType.ReleaseDefinition:
                        var releaseDefinition = (ReleaseDefinitionViewModel)entity;
                        uri = releaseDefinition.Uri;
                        break;
                    case MonitorableEntityType.TeamMember:
                        var teamMember = (TeamMemberViewModel)entity;
                        uri = teamMember.Uri;
                        break;
                    case MonitorableEntityType.PullRequest:
                        var pr = (PullRequestViewModel)entity;
                        uri = pr.Uri;
                        break;
                    default:
                        // Any entity type outside the five handled kinds stops the whole call.
                        throw new ArgumentOutOfRangeException();
                }

                // Only a uri's first appearance costs budget. Example: with BuildDefinition budget
                // 1, branch main of definition D charges D (1→0), and branch dev of D passes for
                // free. A branch of another definition is then skipped.
                if (!uris.Contains(uri))
                {
                    if (remainingItems[entity.Type] <= 0)
                    {
                        continue;
                    }
                    remainingItems[entity.Type]--;
                }

                // Adding a uri that is already in the set does nothing. A repeat uri simply lets
                // the entity through.
                uris.Add(uri);
                newList.Add(entity);

            }

            // The copy shares the same state, settings and lookup objects as this instance.
            result.state = state;
            result.metadata = metadata;
            result.monitoringSettings = monitoringSettings;
            result.teamState = teamState;
            result.entityLocalStates = entityLocalStates;
            result.entitySortOptions = entitySortOptions;
            result.hideMyWorkItemChanges = hideMyWorkItemChanges;
            result.CurrentUser = CurrentUser;

            // Re-sorts the kept entities for display using the stored sort options.
            result.Entities = EntitySorter.Sort(newList, entitySortOptions).ToImmutableList();
            result.UpdatePropertiesBasedOnEntities();
            return result;
        }

        /// <summary>
        /// Counts as ApplyLimits takes from the budget: the branches of a build definition count
        /// once, as their build definition.
        /// </summary>
        public MonitorableEntitiesCounts GetEntitiesCounts()
        {
            // Uses the same dedupe key as ApplyLimits, so each count here equals what ApplyLimits
            // would charge. Example: three branches of one definition plus one query give
            // BuildDefinition 1 and WorkItemQuery 1.
            var result = new MonitorableEntitiesCounts();
            // DistinctBy keeps the first entity for each key, and that entity's Type is the one
            // counted.
            foreach (var monitorableEntityViewModelBase in Entities.DistinctBy(e => e is BuildDefinitionViewModel b ? b.Uri.GetAncestorOfType<BuildDefinitionUri>() : e.Uri))
            {
                result[monitorableEntityViewModelBase.Type]++;
            }

            return result;
        }

        public User CurrentUser { get; private set; }
        /// <summary>
        /// Number of branches skipped across all build definitions because their settings mark them
        /// as not tracked.
        /// </summary>
        public int HiddenBranchesCount { get; private set; }
        public bool HasFocusBreaker { get; private set; }

        /// <summary>
        /// Set once by the constructor, or by ApplyLimits on a copy, and never changed afterwards.
        /// </summary>
        public ImmutableList<MonitorableEntityViewModelBase> Entities { get; private set; }

        /// <summary>
        /// Narrows the base Uri. The cast throws InvalidCastException if the base value is not a
        /// ServerUri.
        /// </summary>
        public new ServerUri Uri => (ServerUri)base.Uri;

        /// <summary>
        /// Each state space is matched to its settings and metadata by Id, and SingleOrDefault
        /// throws if either collection holds that Id twice. A kind of entity is added only when the
        /// state list and the metadata list are both present. Release definitions and team members
        /// also need the settings list, and pull requests need the metadata flag.
        /// </summary>
        private IList<MonitorableEntityViewModelBase> BuildEntitiesList(BranchTrackingSettings branchTrackingSettings)
        {
            // One context built from the current user and the user-detection flag, shared by the
            // view models that take it.
            ServerContext serverContext = new ServerContext(
                this.metadata.CurrentUser,
                this.metadata.CanDetectUsers
            );

            // Computed once across all spaces, so a name repeated in two different spaces is still
            // treated as a duplicate.
            var duplicateNames = GetDuplicateTrackedNames();
            var entities = new List<MonitorableEntityViewModelBase>();
            foreach (SpaceState space in this.state.Spaces)
            {
                var spaceSettings = monitoringSettings.Spaces.SingleOrDefault(s => s.Id == space.Id);
                SpaceMetadata spaceMetadata = metadata.Spaces.SingleOrDefault(s => s.Id == space.Id);

                // A space missing either settings or metadata adds nothing. Only a warning is
                // logged.
                if (spaceSettings == null || spaceMetadata == null)
                {
                    Log.LogOnce(TimeSpan.FromHours(1), LogLevel.Warn,
                        message: "Skipping space without settings or metadata. ServerType: {0}, Id: {1}, HasSettings: {2}, HasMetadata: {3}",
                        arguments: new object[] { this.metadata.ServerType, space.Id, spaceSettings != null, spaceMetadata != null });
                }
                else
                {
                    if (space.BuildDefinitions != null && spaceMetadata.BuildDefinitions != null)
                    {
                        var buildDefinitions = GetBuildDefinitions(space, spaceSettings, spaceMetadata,
                            duplicateNames,
                            serverContext,
                            branchTrackingSettings);
                        entities.AddRange(buildDefinitions);
                    }

                    if (space.WorkItemQueries != null && spaceMetadata.WorkItemQueries != null)
                    {
                        var workItemQueries = GetWorkItemQueries(space, spaceSettings, spaceMetadata,
                            duplicateNames,
                            serverContext);
                        entities.AddRange(workItemQueries);
                    }

                    if (space.ReleaseDefinitions != null && spaceMetadata.ReleaseDefinitions != null &&
                        spaceSettings.ReleaseDefinitions != null)
                    {
                        List<MonitorableEntityViewModelBase> releaseDefinitions = this.GetReleaseDefinitions(
                            space, spaceSettings, spaceMetadata, duplicateNames, serverContext);

                        entities.AddRange(releaseDefinitions);
                    }

                    if (space.TeamMembers != null && spaceMetadata.TeamMembers != null &&
                        spaceSettings.TeamMembers != null)
                    {
                        var teamMembers = this.GetTeamMembers(space, spaceMetadata);
                        entities.AddRange(teamMembers);
                    }

                    // Pull requests depend on a boolean flag in the metadata rather than a
                    // metadata list.
                    if (space.PullRequests != null && spaceMetadata.PullRequest)
                    {
                        var pullRequests = this.GetPullRequests(space, spaceMetadata);
                        entities.AddRange(pullRequests);
                    }
                }
            }

            // A list made only of team members is sorted by status, ignoring the configured
            // options. All returns true on an empty list, so an empty list also takes this branch.
            if (entities.All(e => e is TeamMemberViewModel))
            {
                return EntitySorter.Sort(entities, new EntitySortOptions() { FirstSort = EntitySortField.Status })
                    .ToList();
            }
            return EntitySorter.Sort(entities, this.entitySortOptions).ToList();
        }

        /// <summary>
        /// Callers check both lists before calling, so the exception only guards direct misuse. A
        /// query needs matching settings and matching metadata to appear.
        /// </summary>
        private List<MonitorableEntityViewModelBase> GetWorkItemQueries(
            SpaceState space,
            SpaceMonitoringSettings spaceSettings,
            SpaceMetadata spaceMetadata,
            HashSet<string> duplicateNames,
            ServerContext serverContext
            )
        {
            if (space.WorkItemQueries == null || spaceMetadata.WorkItemQueries == null)
            {
                throw new ArgumentException("WorkItemQueries");
            }

            var entities = new List<MonitorableEntityViewModelBase>();
            var spaceUri = this.Uri.AddSpace(space.Id);
            WorkItemQuerySectionUri wiqSectionUri = spaceUri.AddWorkItemQuerySection();
            // Iterates the state list. Queries that exist only in settings or metadata never
            // produce a view model.
            foreach (WorkItemQueryState workItemQuery in space.WorkItemQueries)
            {
                WorkItemQueryMonitoringSettings workItemQuerySettings = spaceSettings.WorkItemQueries.SingleOrDefault(q => q.Id == workItemQuery.Id);
                WorkItemQueryMetadata workItemQueryMetadata = spaceMetadata.WorkItemQueries.SingleOrDefault(q => q.Id == workItemQuery.Id);



                if (workItemQuerySettings == null || workItemQueryMetadata == null)
                {
                    Log.LogOnce(TimeSpan.FromHours(1), LogLevel.Warn,
                        message: "Skipping work item query without settings or metadata. ServerType: {0}, Space Id: {1}, Work Item Query Id: {2}, HasSettings: {3}, HasMetadata: {4}",
                        arguments: new object[]
                        {
                            this.metadata.ServerType,
                            space.Id,
                            workItemQuery.Id,
                            workItemQuerySettings != null,
                            workItemQueryMetadata != null
                        });
                }
                else
                {
                    var workItemQueryUri = wiqSectionUri.AddWorkItemQuery(workItemQuery.Id);
                    WorkItemQueryViewModel workItemQueryViewModel = new WorkItemQueryViewModel(
                        workItemQueryUri,
                        workItemQuery,
                        workItemQueryMetadata,
                        workItemQuerySettings,
                        this.entityLocalStates,
                        !duplicateNames.Contains(workItemQueryMetadata.Name),
                        serverContext,
                        this.hideMyWorkItemChanges,
                        this.teamState,
                        DashboardContext);

                    entities.Add(workItemQueryViewModel);
                }
            }

            return entities;
        }

        /// <summary>
        /// Matches each release definition in the state to its settings and metadata by Id.
        /// Definitions missing either are logged and left out.
        /// </summary>
        private List<MonitorableEntityViewModelBase> GetReleaseDefinitions(
            SpaceState space,
            SpaceMonitoringSettings spaceSettings,
            SpaceMetadata spaceMetadata,
            HashSet<string> duplicateNames,
            ServerContext serverContext
        )
        {
            if (space.ReleaseDefinitions == null || spaceMetadata.ReleaseDefinitions == null)
            {
                throw new ArgumentException("ReleaseDefinitions");
            }

            var entities = new List<MonitorableEntityViewModelBase>();
            var spaceUri = this.Uri.AddSpace(space.Id);
            ReleaseDefinitionSectionUri releaseDefinitionSectionUri = spaceUri.AddReleaseDefinitionSection();
            foreach (ReleaseDefinitionState releaseDefinition in space.ReleaseDefinitions)
            {
                ReleaseDefinitionMonitoringSettings releaseDefinitionSetting = spaceSettings.ReleaseDefinitions.SingleOrDefault(r => r.Id == releaseDefinition.Id);
                ReleaseDefinitionMetadata releaseDefinitionMetadata = spaceMetadata.ReleaseDefinitions.SingleOrDefault(r => r.Id == releaseDefinition.Id);

                if (releaseDefinitionSetting == null || releaseDefinitionMetadata == null)
                {
                    Log.LogOnce(TimeSpan.FromHours(1), LogLevel.Warn,
                        message: "Skipping released definition without settings or metadata. ServerType: {0}, Space Id: {1}, Id: {2}, HasSettings: {3}, HasMetadata: {4}",
                        arguments: new object[]
                        {
                            this.metadata.ServerType,
                            space.Id,
                            releaseDefinition.Id,
                            releaseDefinitionSetting != null,
                            releaseDefinitionMetadata != null
                        });
                }
                else
                {
                    var releaseDefinitionUri = releaseDefinitionSectionUri.AddReleaseDefinition(releaseDefinition.Id);
                    ReleaseDefinitionViewModel releaseDefinitionViewModel = new ReleaseDefinitionViewModel(
                        releaseDefinitionUri,
                        releaseDefinition,
                        releaseDefinitionMetadata,
                        this.teamState.EntityExtensions.GetValueOrDefault(releaseDefinitionUri, EntityExtensions.Empty),
                        !duplicateNames.Contains(releaseDefinitionMetadata.Name),
                        serverContext,
                        this.entityLocalStates,
                        this.DashboardContext
                    );

                    entities.Add(releaseDefinitionViewModel);
                }
            }

            return entities;
        }

        /// <summary>
        /// Produces one view model per branch, not per definition. Each branch gets its own uri
        /// under the definition uri.
        /// </summary>
        private List<MonitorableEntityViewModelBase> GetBuildDefinitions(
            SpaceState spaceState,
            SpaceMonitoringSettings spaceSettings,
            SpaceMetadata spaceMetadata,
            HashSet<string> duplicateNames,
            ServerContext serverContext,
            BranchTrackingSettings branchTrackingSettings
        )
        {
            if (spaceState.BuildDefinitions == null || spaceMetadata.BuildDefinitions == null)
            {
                throw new ArgumentException("BuildDefinitions");
            }

            var entities = new List<MonitorableEntityViewModelBase>();
            var spaceUri = this.Uri.AddSpace(spaceState.Id);
            BuildDefinitionSectionUri buildDefinitionSectionUri = spaceUri.AddBuildDefinitionSection();
            foreach (var buildDefinitionState in spaceState.BuildDefinitions)
            {
                BuildDefinitionMetadata buildDefinitionMetadata = spaceMetadata.BuildDefinitions.SingleOrDefault(bd => bd.Id == buildDefinitionState.Id);
                BuildDefinitionMonitoringSettings buildDefinitionSettings = spaceSettings.BuildDefinitions.SingleOrDefault(r => r.Id == buildDefinitionState.Id);
                // A definition missing metadata or settings is logged and skipped along with all
                // its branches.
                if (buildDefinitionMetadata == null || buildDefinitionSettings == null)
                {

                    Log.LogOnce(TimeSpan.FromHours(1), LogLevel.Warn,
                        message: "Skipping build definition without metadata or settings. ServerType: {0}, Space Id: {1}, Definition id: {2}",
                        arguments: new object[] { this.metadata.ServerType, spaceState.Id, buildDefinitionState.Id });
                    continue;
                }

                // Groups the branches by Id and collects every Id seen more than once.
                var duplicateBranches = buildDefinitionState.Branches
                    .ToLookup(b => b.Id)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key)
                    .ToArray();
                if (duplicateBranches.Length > 0)
                {
                    // Duplicate branch ids throw rather than being skipped, so construction of the
                    // whole server view model fails.
                    throw new InvalidOperationException(
                        "Server returned duplicate branches for build definition " + buildDefinitionMetadata.Id +
                        ". Branch names: " + String.Join(",", duplicateBranches));
                }

                // Only branches explicitly marked IsTracked == false are hidden. When settings
                // list no branches, the set is null and every branch is shown.
                var untrackedBranchNames = buildDefinitionSettings.Branches?.Where(b => b.IsTracked == false).Select(b => b.Id).ToHashSet();

                foreach (var branchState in buildDefinitionState.Branches)
                {
                    // Comparing to true treats a null set the same as "not untracked".
                    if (untrackedBranchNames?.Contains(branchState.Id) == true)
                    {
                        this.HiddenBranchesCount++;
                        continue;
                    }
                    var buildDefinitionUri = buildDefinitionSectionUri.AddBuildDefinition(buildDefinitionState.Id);
                    BuildBranchUri branchUri = buildDefinitionUri.AddBranch(branchState.Id);
                    BuildDefinitionViewModel buildDefinition = new BuildDefinitionViewModel(
                        branchUri,
                        branchState,
                        buildDefinitionMetadata,
                        this.teamState.EntityExtensions.GetValueOrDefault(branchUri, EntityExtensions.Empty),
                        !duplicateNames.Contains(buildDefinitionMetadata.Name),
                        serverContext,
                        branchTrackingSettings,
                        this.entityLocalStates,
                        this.DashboardContext
                    );

                    entities.Add(buildDefinition);
                }
            }

            return entities;
        }

        /// <summary>
        /// Team members need only metadata. Members without metadata are logged and skipped.
        /// </summary>
        private List<MonitorableEntityViewModelBase> GetTeamMembers(SpaceState space, SpaceMetadata spaceMetadata)
        {
            if (space.TeamMembers == null || spaceMetadata.TeamMembers == null)
            {
                throw new ArgumentException("TeamMembers");
            }

            var entities = new List<MonitorableEntityViewModelBase>();
            SpaceUri spaceUri = this.Uri.AddSpace(space.Id);
            TeamMemberSectionUri teamMemberSectionUri = spaceUri.AddTeamMemberSection();
            foreach (TeamMemberState teamMemberState in space.TeamMembers)
            {
                TeamMemberMetadata teamMemberMetadata = spaceMetadata.TeamMembers.SingleOrDefault(q => q.Id == teamMemberState.Id);

                if (teamMemberMetadata == null)
                {
                    Log.LogOnce(TimeSpan.FromHours(1), LogLevel.Warn,
                        message: "Skipping team member without metadata. Id: {0}",
                        arguments: new object[]
                        {
                            teamMemberState.Id,
                        });
                }
                else
                {
                    // Each member receives the section uri and empty extensions, with no lookup in
                    // team state.
                    var teamMember = new TeamMemberViewModel(
                        teamMemberSectionUri,
                        teamMemberState,
                        teamMemberMetadata,
                        EntityExtensions.Empty,
                        DashboardContext,
                        entityLocalStates
                    );

                    entities.Add(teamMember);
                }
            }

            return entities;
        }

        /// <summary>
        /// Every pull request in the state is included. No settings or per-request metadata are
        /// matched, and the whole space metadata is passed in.
        /// </summary>
        private List<MonitorableEntityViewModelBase> GetPullRequests(SpaceState space, SpaceMetadata spaceMetadata)
        {
            if (space.PullRequests == null)
            {
                throw new ArgumentException("PullRequests");
            }

            var entities = new List<MonitorableEntityViewModelBase>();
            SpaceUri spaceUri = this.Uri.AddSpace(space.Id);
            PullRequestSectionUri pullRequestSectionUri = spaceUri.AddPullRequestSection();
            foreach (PullRequestState pullRequestState in space.PullRequests)
            {
                var pullRequestUri = pullRequestSectionUri.AddPullRequest(pullRequestState.Id);
                // Extensions are looked up by the pull request's own uri, falling back to the
                // empty value.
                var pullRequest = new PullRequestViewModel(
                    pullRequestUri,
                    spaceMetadata,
                    pullRequestState,
                    this.teamState.EntityExtensions.GetValueOrDefault(pullRequestUri, EntityExtensions.Empty),
                    this.DashboardContext,
                    entityLocalStates
                );

                entities.Add(pullRequest);
            }

            return entities;
        }

        /// <summary>
        /// Collects names of tracked build definitions and queries that occur more than once across
        /// all spaces. The result marks view models whose names are not unique.
        /// </summary>
        private HashSet<string> GetDuplicateTrackedNames()
        {
            List<string> names = new List<string>();

            // Walks the settings spaces, not the state spaces. Each settings space is still paired
            // with metadata by Id, and a settings space with no metadata is skipped.
            foreach (var space in this.monitoringSettings.Spaces)
            {
                SpaceMonitoringSettings spaceSettings = monitoringSettings.Spaces.SingleOrDefault(s => s.Id == space.Id);
                SpaceMetadata spaceMetadata = metadata.Spaces.SingleOrDefault(s => s.Id == space.Id);

                if (spaceSettings == null || spaceMetadata == null)
                {
                    continue;
                }
                if (space.BuildDefinitions != null && spaceMetadata.BuildDefinitions != null)
                {
                    foreach (var buildDefinition in space.BuildDefinitions)
                    {
                        // IsTracked is compared to true, so a false or missing value leaves the
                        // name out.
                        if (buildDefinition.IsTracked == true)
                        {
                            BuildDefinitionMetadata bdm = spaceMetadata.BuildDefinitions.SingleOrDefault(bd => bd.Id == buildDefinition.Id);
                            if (bdm != null)
                            {
                                // Names come from metadata. Settings only say whether an entry is
                                // tracked.
                                names.Add(bdm.Name);
                            }
                        }
                    }
                }

                if (space.WorkItemQueries != null && spaceMetadata.WorkItemQueries != null)
                {
                    foreach (var workItemQuery in space.WorkItemQueries)
                    {
                        if (workItemQuery.IsTracked == true)
                        {
                            WorkItemQueryMetadata queryMetadata = spaceMetadata.WorkItemQueries.SingleOrDefault(q => q.Id == workItemQuery.Id);
                            if (queryMetadata != null)
                            {
                                names.Add(queryMetadata.Name);
                            }
                        }
                    }
                }
            }

            // Names are grouped without regard to case, and any group with two or more members is
            // a duplicate. Example: a "Nightly" definition and a "nightly" query both match the
            // set, and the case-insensitive set finds either spelling.
            return new HashSet<string>(
                names.ToLookup(s => s, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(p => p.Key),
                StringComparer.OrdinalIgnoreCase
            );
        }
    }
}
