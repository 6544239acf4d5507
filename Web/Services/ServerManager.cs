using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Messages;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using NLog;
using Web.Common;
using Web.Models;
using Web.Services.ActionCenter;
using Web.Services.Builds;
using Web.Services.Spaces;
using Web.ViewModels;

namespace Web.Services
{
    /// <summary>
    /// One module: keeps its connection and monitoring settings, runs its poller and turns the
    /// poller's state into the module's view model.
    /// </summary>
    public class ServerManager : IServerManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;
        private readonly IDashboardContextManager dashboardContextManager;
        private readonly ICollaborationManager collaborationManager;
        private readonly ISharedStateManager sharedStateManager;
        private readonly ISelfUpdatingServerAdapter adapter;
        private readonly EntityStatesDictionary entityStates;
        private ServerViewModel lastViewModel;

        public ServerManager(string serverType, Guid instanceId,
            IConfigurationManager configurationManager,
            ISelfUpdatingServerAdapterFactory adapterFactory,
            IDashboardContextManager dashboardContextManager,
            ICollaborationManager collaborationManager,
            ISharedStateManager sharedStateManager)
        {
            ServerType = serverType;
            InstanceId = instanceId;
            this.configurationManager = configurationManager;
            this.dashboardContextManager = dashboardContextManager;
            this.collaborationManager = collaborationManager;
            this.sharedStateManager = sharedStateManager;
            entityStates = configurationManager.GetOrCreateSettings<EntityStatesDictionary>(EntityStatesKey);

            adapter = adapterFactory.CreateAdapter(serverType, instanceId.ToString("N"));
            adapter.ServerStateChanged += (sender, args) => OnStateChanged();
            adapter.ConnectionStateChanged += (sender, args) => OnStateChanged();
            adapter.ServerMetadataChanged += (sender, args) =>
            {
                if (args.New?.CurrentUser != null)
                {
                    dashboardContextManager.ReportServerUserAccount(args.New.CurrentUser);
                }

                MetadataChanged?.Invoke(this, args);
            };
            adapter.ConnectionSettingsUpdatedByAdapter += (sender, args) => SaveConnectionSettings(args.Value);

            var settings = GetSettings();
            if (settings.Connection != null)
            {
                adapter.SetConnectionSettings(settings.Connection);
            }

            if (settings.Monitoring != null)
            {
                TrackSpaces(settings.Monitoring);
                adapter.SetMonitoringSettings(settings.Monitoring).GetAwaiter().GetResult();
            }
        }

        public event EventHandler<ValueChangedEvent<ServerViewModel>> StateChanged;
        public event EventHandler ConnectionSettingsChanged;
        public event EventHandler<ValueChangedEvent<ServerMetadata>> MetadataChanged;

        public string ServerType { get; }
        public Guid InstanceId { get; }
        public bool NotificationsSupported => adapter.NotificationsSupported;

        public static string GetSettingsKey(string typeName, Guid instanceId)
        {
            return $"Server-{typeName}-{instanceId:N}";
        }

        /// <summary>
        /// The acknowledgements are kept beside the module's settings, so they outlive a restart.
        /// </summary>
        private string EntityStatesKey => GetSettingsKey(ServerType, InstanceId) + "-EntityStates";

        public void Start() => adapter.Start();

        public void Stop() => adapter.Stop();

        public Task<ServerConnectionInfo> GetServerConnectionInfo() => adapter.GetServerConnectionInfo();

        public async Task<ServerUri> GetServerUri()
        {
            var serverUri = GetSettings().Monitoring?.ServerUri;
            if (serverUri == null)
            {
                var metadata = await adapter.GetMetadata(CancellationToken.None);
                serverUri = new ServerTypeUri(metadata.ServerType).AddServer(metadata.Id);
            }

            return serverUri;
        }

        /// <summary>
        /// A module is configured once it has a connection, or when its server answers without one.
        /// </summary>
        public async Task<bool> IsConfigured()
        {
            if (GetConnectionSettings() != null)
            {
                return true;
            }

            try
            {
                return await adapter.GetMetadata(CancellationToken.None) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Task VerifyConnection(IConnectionSettings connectionSettings) => adapter.VerifyConnectionSettings(connectionSettings);

        public IConnectionSettings GetConnectionSettings() => GetSettings().Connection;

        public async Task SetConnectionSettings(IConnectionSettings connectionSettings, bool skipVerification = false)
        {
            if (!skipVerification)
            {
                await adapter.VerifyConnectionSettings(connectionSettings);
            }

            adapter.SetConnectionSettings(connectionSettings);
            SaveConnectionSettings(connectionSettings);
            adapter.ScheduleRecheck();
        }

        /// <summary>
        /// All that the server offers, with what the user chose for each entity laid over it.
        /// </summary>
        public async Task<ServerMonitoringSettings> GetMonitoringSettings(bool forceRefresh = false)
        {
            if (forceRefresh)
            {
                await adapter.UpdateServerMetadata();
            }

            var metadata = await adapter.GetMetadata(CancellationToken.None);
            var offered = new ServerMonitoringSettings
            {
                Name = metadata.Name,
                ServerUri = new ServerTypeUri(metadata.ServerType).AddServer(metadata.Id),
                Spaces = metadata.Spaces.Select(s => new SpaceMonitoringSettings
                {
                    Id = s.Id,
                    Name = s.Name,
                    Category = s.Category,
                    BuildDefinitions = s.BuildDefinitions?.Select(d => new BuildDefinitionMonitoringSettings { Id = d.Id, Name = d.Name, Category = d.Category }).ToList(),
                    WorkItemQueries = s.WorkItemQueries?.Select(q => new WorkItemQueryMonitoringSettings { Id = q.Id, Name = q.Name, Category = q.Category }).ToList(),
                    ReleaseDefinitions = s.ReleaseDefinitions?.Select(r => new ReleaseDefinitionMonitoringSettings { Id = r.Id, Name = r.Name, Category = r.Category }).ToList(),
                    TeamMembers = s.TeamMembers?.Select(m => new TeamMemberMonitoringSettings { Id = m.Id, Name = m.Name }).ToList(),
                    PullRequest = s.PullRequest ? new PullRequestMonitoringSettings { Id = s.Id, Name = s.Name } : null,
                }).ToList(),
            };

            var chosen = GetSettings().Monitoring;
            return chosen == null ? offered : chosen.Merge(offered);
        }

        public async Task SetMonitoringSettings(ServerMonitoringSettings serverMonitoringSettings)
        {
            var settings = GetSettings();
            settings.Monitoring = serverMonitoringSettings;
            configurationManager.SaveSettings(GetSettingsKey(ServerType, InstanceId), settings);

            TrackSpaces(serverMonitoringSettings);
            await adapter.SetMonitoringSettings(serverMonitoringSettings);
            adapter.ScheduleRecheck();
        }

        public async Task Acknowledge(IEnumerable<EntityUri> uris, DateTime? expiresAt)
        {
            var viewModel = lastViewModel ?? await GetServerViewModel();
            var entities = viewModel.State?.Entities.SelectMany(e => e.GetEntityWithDescendants()).ToList() ?? new List<EntityViewModelBase>();
            lock (entityStates)
            {
                foreach (var uri in uris)
                {
                    var entity = entities.FirstOrDefault(e => e.Uri.Equals(uri));
                    entityStates[uri] = new EntityLocalState
                    {
                        Acknowledgement = new Acknowledgement
                        {
                            Severity = (entity as IMonitorableEntityViewModel)?.Severity,
                            EntityRevision = (entity as IRevisionableEntity)?.Revision ?? 0,
                            Created = DateTime.UtcNow,
                            ExpiresAt = expiresAt,
                        },
                    };
                }

                configurationManager.SaveSettings(EntityStatesKey, entityStates);
            }

            OnStateChanged();
        }

        public Task UnAcknowledge(IEnumerable<EntityUri> uris)
        {
            lock (entityStates)
            {
                foreach (var uri in uris)
                {
                    entityStates.Remove(uri);
                }

                configurationManager.SaveSettings(EntityStatesKey, entityStates);
            }

            OnStateChanged();
            return Task.CompletedTask;
        }

        public async Task<ServerViewModel> GetServerViewModel()
        {
            var settings = GetSettings();
            var serverType = settings.Connection?.Type ?? ConnectionSettingType.Unknown;
            if (!await IsConfigured())
            {
                return new ServerViewModel(serverType, InstanceId, ServerStatus.NeedConfiguration, "The connection is not configured", adapter.DisplayName);
            }

            if (settings.Monitoring == null)
            {
                return new ServerViewModel(serverType, InstanceId, ServerStatus.Online, null, adapter.DisplayName);
            }

            try
            {
                var state = await adapter.GetState();
                if (state == null)
                {
                    return new ServerViewModel(serverType, InstanceId, ServerStatus.Loading, null, settings.Monitoring.Name ?? adapter.DisplayName);
                }

                var metadata = await adapter.GetMetadata(CancellationToken.None);
                var uiSettings = configurationManager.GetOrCreateSettings<UiSettings>();
                EntityStatesDictionary localStates;
                lock (entityStates)
                {
                    foreach (var expired in entityStates.Where(s => s.Value.Acknowledgement?.ExpiresAt < DateTime.UtcNow).Select(s => s.Key).ToList())
                    {
                        entityStates.Remove(expired);
                    }

                    localStates = new EntityStatesDictionary();
                    foreach (var entityState in entityStates)
                    {
                        localStates.Add(entityState.Key, entityState.Value);
                    }
                }

                var stateViewModel = new ServerStateViewModel(state, metadata, settings.Monitoring,
                    AddInvestigations(await collaborationManager.GetTeamState(), state, new ServerTypeUri(metadata.ServerType).AddServer(metadata.Id)),
                    localStates, uiSettings.SortOptions,
                    uiSettings.HideMyWorkItemChanges,
                    configurationManager.GetOrCreateSettings<BranchTrackingSettings>(BranchTrackingSettings.Key),
                    dashboardContextManager.GetDashboardContext());
                return new ServerViewModel(serverType, InstanceId, stateViewModel);
            }
            catch (AuthenticationException ex)
            {
                return new ServerViewModel(serverType, InstanceId, ServerStatus.NeedConfiguration, ex.Message, settings.Monitoring.Name ?? adapter.DisplayName);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Cannot get the state of {0} {1}", ServerType, InstanceId);
                return new ServerViewModel(serverType, InstanceId, ServerStatus.Offline, ex.Message, settings.Monitoring.Name ?? adapter.DisplayName);
            }
        }

        public async Task<ServerConfigViewModel> GetServerConfigViewModel()
        {
            var viewModel = await GetServerViewModel();
            return new ServerConfigViewModel(viewModel.ServerType, InstanceId, viewModel.ServerStatus, viewModel.StatusMessage, viewModel.Name);
        }

        public Task<ServerStatisticsReport> GetStatistics()
        {
            return Task.FromResult(new ServerStatisticsReport
            {
                ServerType = ServerType,
                MonitoredEntityCount = GetSettings().Monitoring?.GetAllMonitorableSettings().Count(e => e.IsTracked == true) ?? 0,
            });
        }

        public async Task QueueNewBuild(BuildBranchUri uri)
        {
            var definition = uri.GetAncestorOfType<BuildDefinitionUri>();
            await adapter.QueueNewBuild(uri.GetAncestorOfType<SpaceUri>().Id, definition.Id, uri.Id);
        }

        /// <summary>
        /// A branch is hidden by marking it untracked under its definition; any other entity is
        /// untracked where it is listed.
        /// </summary>
        public async Task HideEntity(EntityUri uri)
        {
            var monitoring = GetSettings().Monitoring;
            var space = monitoring?.Spaces.FirstOrDefault(s => s.Id == uri.GetAncestorOfType<SpaceUri>()?.Id);
            if (space == null)
            {
                return;
            }

            if (uri is BuildBranchUri branchUri)
            {
                var definition = space.BuildDefinitions?.FirstOrDefault(d => d.Id == branchUri.GetAncestorOfType<BuildDefinitionUri>().Id);
                if (definition == null)
                {
                    return;
                }

                definition.Branches ??= new List<BuildBranchMonitoringSettings>();
                definition.Branches.RemoveAll(b => b.Id == uri.Id);
                definition.Branches.Add(new BuildBranchMonitoringSettings { Id = uri.Id, IsTracked = false });
            }
            else
            {
                foreach (var entity in space.GetAllMonitorableSettings().Where(e => e.Id == uri.Id))
                {
                    entity.IsTracked = false;
                }
            }

            await SetMonitoringSettings(monitoring);
        }

        public async Task RestoreHiddenBranches(BuildUri uri)
        {
            var monitoring = GetSettings().Monitoring;
            var definitionUri = uri.GetAncestorOfType<BuildDefinitionUri>();
            var definition = monitoring?.Spaces.FirstOrDefault(s => s.Id == definitionUri.GetAncestorOfType<SpaceUri>().Id)
                ?.BuildDefinitions?.FirstOrDefault(d => d.Id == definitionUri.Id);
            if (definition?.Branches == null)
            {
                return;
            }

            definition.Branches.RemoveAll(b => b.IsTracked == false);
            await SetMonitoringSettings(monitoring);
        }

        public Task Refresh() => adapter.Refresh();

        public Task ForceRefresh() => adapter.ForceRefresh();

        public Task EnableNotifications(List<SpaceUri> spaceUris, List<Guid> teamIds) => adapter.EnableNotifications(spaceUris, teamIds);

        public Task DisableNotifications(List<SpaceUri> spaceUris, List<Guid> teamIds) => adapter.DisableNotifications(spaceUris);

        public async Task StartInvestigation(EntityUri uri)
        {
            var user = configurationManager.JalrivanUser;
            await sharedStateManager.AddInvestigation(uri.GetAncestorOfType<SpaceUri>(), new Investigation
            {
                Id = Guid.NewGuid(),
                EntityUri = uri,
                InvestigatedBy = user == null ? null : new User(user.Id.ToString("N"), user.DisplayName),
                Created = DateTime.UtcNow,
                LastUpdate = DateTime.UtcNow,
                IsActive = true,
            });
        }

        public async Task StopMyInvestigations(EntityUri uri)
        {
            var spaceUri = uri.GetAncestorOfType<SpaceUri>();
            var myId = configurationManager.JalrivanUser?.Id.ToString("N");
            var investigations = sharedStateManager.GetSpaceState(spaceUri)?.Investigations ?? new List<Investigation>();
            foreach (var investigation in investigations.Where(i => i.IsActive && i.EntityUri.Equals(uri) && i.InvestigatedBy?.Id == myId))
            {
                await sharedStateManager.StopInvestigation(spaceUri, investigation.Id);
            }
        }

        public Task ResumeInvestigation(EntityUri uri, Guid investigationId) =>
            sharedStateManager.ResumeInvestigation(uri.GetAncestorOfType<SpaceUri>(), investigationId);

        public Task SetInvestigationComment(EntityUri uri, Guid investigationId, string comment) =>
            sharedStateManager.SetInvestigationComment(uri.GetAncestorOfType<SpaceUri>(), investigationId, comment);

        /// <summary>
        /// The team state with each active investigation of the shared state laid over it as an
        /// Investigate activity on every branch of the investigated build definition.
        /// </summary>
        private TeamState AddInvestigations(TeamState teamState, ServerState state, ServerUri serverUri)
        {
            var extensions = teamState.EntityExtensions;
            foreach (var space in state.Spaces)
            {
                var spaceUri = serverUri.AddSpace(space.Id);
                foreach (var investigation in sharedStateManager.GetSpaceState(spaceUri)?.Investigations.Where(i => i.IsActive && i.InvestigatedBy != null) ?? [])
                {
                    var activity = new Activity
                    {
                        Id = investigation.Id,
                        TargetUri = investigation.EntityUri,
                        Type = ActivityType.Investigate,
                        User = new JalrivanUser { Id = Guid.Parse(investigation.InvestigatedBy.Id), DisplayName = investigation.InvestigatedBy.DisplayName },
                        Started = investigation.Created,
                        ExpiresAt = investigation.ExpiresAt,
                        InProgress = true,
                    };
                    var definition = space.BuildDefinitions?.FirstOrDefault(d => spaceUri.AddBuildDefinitionSection().AddBuildDefinition(d.Id).Equals(investigation.EntityUri));
                    foreach (var branchUri in definition?.Branches.Select(b => ((BuildDefinitionUri)investigation.EntityUri).AddBranch(b.Id)) ?? [])
                    {
                        var extension = extensions.GetValueOrDefault(branchUri, EntityExtensions.Empty);
                        extensions = extensions.SetItem(branchUri, extension with { Activities = extension.Activities.Add(activity) });
                    }
                }
            }

            return teamState with { EntityExtensions = extensions };
        }

        /// <summary>
        /// The team's activities and the investigations of the shared state follow the spaces
        /// monitored; saved settings that name no server yet track nothing.
        /// </summary>
        private void TrackSpaces(ServerMonitoringSettings monitoring)
        {
            if (monitoring.ServerUri == null)
            {
                return;
            }

            var spaces = monitoring.Spaces.Select(s => monitoring.ServerUri.AddSpace(s.Id)).ToArray();
            collaborationManager.SetTrackedSpacesForServer(monitoring.ServerUri, spaces);
            sharedStateManager.SetTrackedSpacesForServer(monitoring.ServerUri, spaces);
        }

        private ServerSettings GetSettings()
        {
            return configurationManager.GetOrCreateSettings<ServerSettings>(GetSettingsKey(ServerType, InstanceId));
        }

        private void SaveConnectionSettings(IConnectionSettings connectionSettings)
        {
            var settings = GetSettings();
            settings.Connection = connectionSettings;
            configurationManager.SaveSettings(GetSettingsKey(ServerType, InstanceId), settings);
            ConnectionSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        private async void OnStateChanged()
        {
            try
            {
                var newViewModel = await GetServerViewModel();
                var oldViewModel = Interlocked.Exchange(ref lastViewModel, newViewModel);
                StateChanged?.Invoke(this, new ValueChangedEvent<ServerViewModel>(oldViewModel, newViewModel));
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Cannot update the state of {0} {1}", ServerType, InstanceId);
            }
        }
    }
}
