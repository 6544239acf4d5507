using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Service.Clients;
using Jalrivan.Service.Clients.Events;
using Microsoft.AspNetCore.Authentication;
using Web.Services.ActionCenter;
using Web.Services.Spaces;
using Web.ViewModels;
using Web.ViewModels.V3;

namespace Web.Services
{
    /// <summary>
    /// Keeps the user's dashboards (DashboardCollectionSettings lists them, each DashboardSettings
    /// is stored under its own id) and builds their view models from the module states within the
    /// subscription's edition limits. It is also the tray's IDashboardManager. StateRevision grows
    /// on every module, focus, shared space, subscription or dashboard change.
    /// </summary>
    public class DashboardService : ServiceBase, IDashboardService, IDashboardManager
    {
        private readonly IConfigurationManager configurationManager;
        private readonly IServerCollectionManager serverCollectionManager;
        private readonly ISubscriptionManager subscriptionManager;
        private readonly ISharedStateManager sharedStateManager;
        private readonly IActionCenter actionCenter;
        private readonly IStreamedRepository<DashboardInfo> sharedDashboards;
        private readonly IDashboardsClient dashboardsClient;
        private readonly ISystemClock clock;
        private readonly object syncRoot = new object();
        private int stateRevision;

        public DashboardService(
            IConfigurationManager configurationManager,
            IServerCollectionManager serverCollectionManager,
            ISubscriptionManager subscriptionManager,
            ISharedStateManager sharedStateManager,
            IActionCenter actionCenter,
            IStreamedRepository<DashboardInfo> sharedDashboards,
            IDashboardsClient dashboardsClient,
            ISystemClock clock)
        {
            this.configurationManager = configurationManager;
            this.serverCollectionManager = serverCollectionManager;
            this.subscriptionManager = subscriptionManager;
            this.sharedStateManager = sharedStateManager;
            this.actionCenter = actionCenter;
            this.sharedDashboards = sharedDashboards;
            this.dashboardsClient = dashboardsClient;
            this.clock = clock;
        }

        public event EventHandler DashboardStateChanged;

        public int StateRevision => this.stateRevision;

        public async Task<DashboardCollectionStatus> GetDashboardCollectionStatus()
        {
            return (await GetDashboardCollectionViewModel()).CollectionStatus;
        }

        public async Task<DashboardCollectionViewModel> GetDashboardCollectionViewModel()
        {
            var servers = await GetServerViewModels(this.serverCollectionManager);
            var dashboards = new List<ViewModels.V3.DashboardViewModel>();
            foreach (var info in await GetCurrentDashboards())
            {
                var settings = await GetDashboardSettings(info.Id);
                var panels = new List<DashboardPanelViewModel>();
                foreach (var panelSettings in settings.Panels.OfType<EntityListPanelSettings>())
                {
                    panels.Add(await this.actionCenter.GetActionPanel(settings, panelSettings));
                }

                var isOwnedByMe = info.Owner == null || info.Owner.Id == this.configurationManager.JalrivanUser?.Id;
                dashboards.Add(new ViewModels.V3.DashboardViewModel(settings, isOwnedByMe, panels.ToArray()));
            }

            // Push notifications are set up per team, and only some modules can send them.
            var shouldConfigureAcceleratedNotifications = this.configurationManager.HasTeam &&
                this.serverCollectionManager.GetServersIncludingNotConfigured().Any(s => s.NotificationsSupported);

            // The totals are counted before the limits, so FeatureLimits can tell how many are hidden.
            return new DashboardCollectionViewModel(dashboards, this.subscriptionManager.SubscriptionInfo,
                FeatureLimitsViewModel.GetTotalCount(servers), shouldConfigureAcceleratedNotifications);
        }

        public async Task<ViewModels.DashboardViewModel> GetDashboardViewModel()
        {
            var subscriptionInfo = this.subscriptionManager.SubscriptionInfo;
            var servers = await GetServerViewModels(this.serverCollectionManager);
            var appSettings = this.configurationManager.GetOrCreateSettings<AppSettings>("App");
            var uiSettings = this.configurationManager.GetOrCreateSettings<UiSettings>(UiSettings.Key);

            return new ViewModels.DashboardViewModel(
                ApplyLimits(servers, subscriptionInfo),
                subscriptionInfo,
                new SettingsViewModel((int)appSettings.DefaultPollingPeriod.TotalSeconds, (int)appSettings.InvestigationResumeExpiration.TotalSeconds),
                uiSettings.SortOptions,
                this.sharedStateManager.GetMyUserState(),
                this.configurationManager.JalrivanUser?.Email,
                new FeatureLimitsViewModel(GetEditionLimits(subscriptionInfo), FeatureLimitsViewModel.GetTotalCount(servers)));
        }

        /// <summary>
        /// Focus starts now, also when already in focus mode; FocusEnderService ends it after
        /// AppSettings.FocusModeDuration.
        /// </summary>
        public async Task Focus()
        {
            var state = this.sharedStateManager.GetMyUserState();
            state.FocusModeSinceDate = this.clock.UtcNow.UtcDateTime;
            await this.sharedStateManager.SetMyUserState(state);
        }

        public async Task UnFocus()
        {
            var state = this.sharedStateManager.GetMyUserState();
            state.FocusModeSinceDate = null;
            await this.sharedStateManager.SetMyUserState(state);
        }

        public Task<DashboardSettings> CreateDashboard(string name)
        {
            var settings = new DashboardSettings { Id = Guid.NewGuid(), Name = name };
            Store(settings, CreateLocalInfo(settings));
            return Task.FromResult(settings);
        }

        /// <summary>
        /// The template has one entity group with everything the modules monitor now, and one watch
        /// list panel showing that group: EntityRuleFilter matches only the entity types a rule has a
        /// filter for, and a pull request filter is either for those needing attention or outgoing.
        /// </summary>
        public async Task<DashboardSettings> CreateDashboardWithDefaultTemplate(string name)
        {
            var group = new EntityGroupSettings
            {
                Id = Guid.NewGuid(),
                Name = "Monitored",
                MonitoringSettings = (await GetMonitorableEntities()).ToList()
            };
            var panel = new EntityListPanelSettings { Id = Guid.NewGuid(), Name = "Watch list", Mode = EntityListPanelMode.WatchList };
            panel.Rules.Add(new ActionRuleSettings
            {
                EntityGroupId = group.Id,
                BuildFilter = new BuildFilter(),
                ReleaseFilter = new ReleaseFilter(),
                WorkItemFilter = new WorkItemFilter(),
                PullRequestFilter = new PullRequestFilter { Mode = PullRequestFilterMode.NeedsAttention }
            });
            panel.Rules.Add(new ActionRuleSettings
            {
                EntityGroupId = group.Id,
                PullRequestFilter = new PullRequestFilter { Mode = PullRequestFilterMode.Outgoing }
            });

            var settings = new DashboardSettings { Id = Guid.NewGuid(), Name = name };
            settings.EntityGroups.Add(group);
            settings.Panels.Add(panel);
            Store(settings, CreateLocalInfo(settings));
            return settings;
        }

        /// <summary>
        /// Null for a dashboard not in the collection. A shared dashboard whose revision in the team
        /// moved on is fetched again and stored.
        /// </summary>
        public async Task<DashboardSettings> GetDashboardSettings(Guid dashboardId)
        {
            var info = (await GetCurrentDashboards()).FirstOrDefault(d => d.Id == dashboardId);
            if (info == null)
            {
                return null;
            }

            var shared = info.IsShared ? this.sharedDashboards.GetAllOrEmptyIfNotLoaded().FirstOrDefault(d => d.Id == dashboardId) : null;
            if (shared != null && shared.Revision > info.Revision)
            {
                var sharedSettings = await this.dashboardsClient.GetDashboardSettingsAsync(dashboardId);
                Store(sharedSettings, shared);
                return sharedSettings;
            }

            return this.configurationManager.GetOrCreateSettings<DashboardSettings>(dashboardId);
        }

        public async Task UpdateDashboardSettings(DashboardSettings settings)
        {
            var info = settings.IsShared ? await this.dashboardsClient.UpdateDashboardAsync(settings) : CreateLocalInfo(settings);
            Store(settings, info);
        }

        public Task<DashboardSettings> GetDashboard(Guid dashboardId)
        {
            return GetDashboardSettings(dashboardId);
        }

        public async Task<ServerMonitoringSettings[]> GetMonitorableEntities(bool forceRefresh = false)
        {
            var servers = await this.serverCollectionManager.GetConfiguredServers();
            return await Task.WhenAll(servers.Select(s => s.GetMonitoringSettings(forceRefresh)));
        }

        public Task RemoveDashboard(Guid id)
        {
            UpdateCollection(dashboards => dashboards.RemoveAll(d => d.Id == id));
            this.configurationManager.DeleteSettings<DashboardSettings>(id);
            return Task.CompletedTask;
        }

        public Task<DashboardInfo[]> GetCurrentDashboards()
        {
            return Task.FromResult(this.configurationManager.GetOrCreateSettings<DashboardCollectionSettings>().Dashboards.ToArray());
        }

        public Task<DashboardInfo[]> GetSharedDashboards()
        {
            return Task.FromResult(this.sharedDashboards.GetAllOrEmptyIfNotLoaded());
        }

        public async Task ShareDashboard(Guid id)
        {
            var settings = await GetDashboardSettings(id);
            settings.IsShared = true;
            Store(settings, await this.dashboardsClient.CreateSharedDashboardAsync(settings));
        }

        public async Task UnShareDashboard(Guid id)
        {
            await this.dashboardsClient.DeleteDashboardAsync(id);
            var settings = this.configurationManager.GetOrCreateSettings<DashboardSettings>(id);
            settings.IsShared = false;
            Store(settings, CreateLocalInfo(settings));
        }

        public async Task OpenSharedDashboard(Guid id)
        {
            var info = (await this.sharedDashboards.GetAll()).Single(d => d.Id == id);
            Store(await this.dashboardsClient.GetDashboardSettingsAsync(id), info);
        }

        public async Task Refresh()
        {
            await Task.WhenAll((await this.serverCollectionManager.GetConfiguredServers()).Select(s => s.Refresh()));
        }

        public async Task ForceRefresh()
        {
            await Task.WhenAll((await this.serverCollectionManager.GetConfiguredServers()).Select(s => s.ForceRefresh()));
        }

        internal static async Task<ServerViewModel[]> GetServerViewModels(IServerCollectionManager serverCollectionManager)
        {
            return await Task.WhenAll(serverCollectionManager.GetServersIncludingNotConfigured().Select(s => s.GetServerViewModel()));
        }

        /// <summary>
        /// Keeps the entities within the edition's limits. All servers share one budget, used up in
        /// list order; the server's status and message are kept.
        /// </summary>
        internal static ServerViewModel[] ApplyLimits(IEnumerable<ServerViewModel> servers, SubscriptionInfo subscriptionInfo)
        {
            var remainingItems = GetEditionLimits(subscriptionInfo);
            return servers
                .Select(s => s.State == null
                    ? s
                    : new ServerViewModel(s.ServerType, new Guid(s.InstanceId), s.ServerStatus, s.StatusMessage, s.Name, s.State.ApplyLimits(remainingItems)))
                .ToArray();
        }

        /// <summary>
        /// The same choice as DashboardCollectionViewModel makes: the Community limits only for a
        /// Community subscription.
        /// </summary>
        private static MonitorableEntitiesCounts GetEditionLimits(SubscriptionInfo subscriptionInfo)
        {
            return subscriptionInfo is { FeatureLevel: FeatureLevel.Community }
                ? MonitorableEntitiesCounts.GetCommunityEditionLimits()
                : MonitorableEntitiesCounts.GetProEditionLimits();
        }

        protected override void DoStart()
        {
            this.serverCollectionManager.ServerStateChanged += OnStateChanged;
            this.serverCollectionManager.ServerListChanged += OnStateChanged;
            this.sharedStateManager.UserStatesChanged += OnStateChanged;
            this.sharedStateManager.SpaceChanged += OnStateChanged;
            this.subscriptionManager.SubscriptionInfoChanged += OnStateChanged;
            this.sharedDashboards.Changed += OnStateChanged;
        }

        protected override void DoStop()
        {
            this.serverCollectionManager.ServerStateChanged -= OnStateChanged;
            this.serverCollectionManager.ServerListChanged -= OnStateChanged;
            this.sharedStateManager.UserStatesChanged -= OnStateChanged;
            this.sharedStateManager.SpaceChanged -= OnStateChanged;
            this.subscriptionManager.SubscriptionInfoChanged -= OnStateChanged;
            this.sharedDashboards.Changed -= OnStateChanged;
        }

        private DashboardInfo CreateLocalInfo(DashboardSettings settings)
        {
            return new DashboardInfo
            {
                Id = settings.Id,
                Name = settings.Name,
                IsShared = settings.IsShared,
                LastSettingsChangeDate = this.clock.UtcNow.UtcDateTime,
                Owner = this.configurationManager.JalrivanUser
            };
        }

        /// <summary>
        /// Saves the settings and puts the info in the collection, in place of the one with the same
        /// id or at the end.
        /// </summary>
        private void Store(DashboardSettings settings, DashboardInfo info)
        {
            this.configurationManager.SaveSettings(settings.Id, settings);
            UpdateCollection(dashboards =>
            {
                var index = dashboards.FindIndex(d => d.Id == info.Id);
                if (index < 0)
                {
                    dashboards.Add(info);
                }
                else
                {
                    dashboards[index] = info;
                }
            });
        }

        private void UpdateCollection(Action<List<DashboardInfo>> change)
        {
            lock (this.syncRoot)
            {
                var collection = this.configurationManager.GetOrCreateSettings<DashboardCollectionSettings>();
                change(collection.Dashboards);
                this.configurationManager.SaveSettings(collection);
            }

            OnStateChanged(this, EventArgs.Empty);
        }

        private void OnStateChanged(object sender, EventArgs e)
        {
            Interlocked.Increment(ref this.stateRevision);
            DashboardStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
