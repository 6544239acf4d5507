using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Entities.Uri.V1;
using Web.Common;
using Web.Models;
using Web.Services.ActionCenter;
using Web.Services.Builds;
using Web.Services.Spaces;
using Web.ViewModels;

namespace Web.Services
{
    /// <summary>
    /// The list of modules, kept in order under the settings key "Modules", with one ServerManager
    /// running for each.
    /// </summary>
    public class ServerCollectionManager : IServerCollectionManager
    {
        private const string SettingsKey = "Modules";
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;
        private readonly ISelfUpdatingServerAdapterFactory adapterFactory;
        private readonly IDashboardContextManager dashboardContextManager;
        private readonly ICollaborationManager collaborationManager;
        private readonly ISharedStateManager sharedStateManager;
        private readonly IJalrivanTeamManager teamManager;
        private readonly object syncRoot = new object();
        private List<ServerManager> servers = new List<ServerManager>();
        private long stateRevision;

        public ServerCollectionManager(IConfigurationManager configurationManager,
            ISelfUpdatingServerAdapterFactory adapterFactory,
            IDashboardContextManager dashboardContextManager,
            ICollaborationManager collaborationManager,
            ISharedStateManager sharedStateManager,
            IJalrivanTeamManager teamManager)
        {
            this.configurationManager = configurationManager;
            this.adapterFactory = adapterFactory;
            this.dashboardContextManager = dashboardContextManager;
            this.collaborationManager = collaborationManager;
            this.sharedStateManager = sharedStateManager;
            this.teamManager = teamManager;
        }

        public long StateRevision => Interlocked.Read(ref stateRevision);
        public event EventHandler<ValueChangedEvent<ServerViewModel>> ServerStateChanged;
        public event EventHandler<ValueChangedEvent<ServerMetadata>> ServerMetadataChanged;
        public event EventHandler ServerListChanged;

        public void Start()
        {
            var settings = configurationManager.GetOrCreateSettings<ServerCollectionManagerSettings>(SettingsKey);
            lock (syncRoot)
            {
                servers = settings.ModuleList.Select(m => CreateServer(m.TypeName, m.InstanceId)).ToList();
            }

            if (teamManager != null)
            {
                teamManager.TeamChanged += OnTeamChanged;
            }

            OnServerListChanged();
        }

        public void Stop()
        {
            if (teamManager != null)
            {
                teamManager.TeamChanged -= OnTeamChanged;
            }


            foreach (var server in GetServers())
            {
                server.Stop();
            }
        }

        public void Restart()
        {
            Stop();
            Start();
        }

        public IServerManager AddServer(string serverType)
        {
            var server = CreateServer(serverType, Guid.NewGuid());
            lock (syncRoot)
            {
                servers.Add(server);
                SaveList();
            }

            OnServerListChanged();
            return server;
        }

        public IEnumerable<IServerManager> GetServersIncludingNotConfigured() => GetServers();

        public async Task<IEnumerable<IServerManager>> GetConfiguredServers()
        {
            var result = new List<IServerManager>();
            foreach (var server in GetServers())
            {
                if (await server.IsConfigured())
                {
                    result.Add(server);
                }
            }

            return result;
        }

        public async Task<IServerManager> GetServer(ServerUri serverUri)
        {
            foreach (var server in await GetConfiguredServers())
            {
                if (Equals(await server.GetServerUri(), serverUri))
                {
                    return server;
                }
            }

            return null;
        }

        public IServerManager GetServerManager(Guid instanceId)
        {
            return GetServers().FirstOrDefault(s => s.InstanceId == instanceId)
                   ?? throw new ServiceException(HttpStatusCode.NotFound, ErrorCodes.NotFound, $"There is no module {instanceId}");
        }

        public void DeleteServer(Guid moduleInstanceId)
        {
            ServerManager server;
            lock (syncRoot)
            {
                server = servers.FirstOrDefault(s => s.InstanceId == moduleInstanceId);
                if (server == null)
                {
                    return;
                }

                servers.Remove(server);
                SaveList();
            }

            server.Stop();
            configurationManager.DeleteSettings(ServerManager.GetSettingsKey(server.ServerType, server.InstanceId));
            OnServerListChanged();
        }

        /// <summary>
        /// Modules not named in the order keep their place after those that are.
        /// </summary>
        public void SetOrder(IEnumerable<Guid> instanceOrder)
        {
            var order = instanceOrder.ToList();
            lock (syncRoot)
            {
                servers = servers.OrderBy(s => order.Contains(s.InstanceId) ? order.IndexOf(s.InstanceId) : order.Count).ToList();
                SaveList();
            }

            OnServerListChanged();
        }

        private ServerManager[] GetServers()
        {
            lock (syncRoot)
            {
                return servers.ToArray();
            }
        }

        private ServerManager CreateServer(string serverType, Guid instanceId)
        {
            var server = new ServerManager(serverType, instanceId, configurationManager, adapterFactory,
                dashboardContextManager, collaborationManager, sharedStateManager);
            server.StateChanged += (sender, args) =>
            {
                Interlocked.Increment(ref stateRevision);
                ServerStateChanged?.Invoke(sender, args);
            };
            server.MetadataChanged += (sender, args) => ServerMetadataChanged?.Invoke(sender, args);
            server.Start();
            return server;
        }

        private void SaveList()
        {
            var settings = new ServerCollectionManagerSettings
            {
                ModuleList = servers.Select(s => new ServerInfo { TypeName = s.ServerType, InstanceId = s.InstanceId }).ToList(),
            };
            configurationManager.SaveSettings(SettingsKey, settings);
        }

        private void OnServerListChanged()
        {
            Interlocked.Increment(ref stateRevision);
            ServerListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The team status module reads the team's members again; a member new to it is tracked, as
        /// TeamController.AddTeamStatusToDashboard tracks every member, and one who left drops out.
        /// </summary>
        private async void OnTeamChanged(object sender, EventArgs e)
        {
            var teamStatus = GetServers().FirstOrDefault(s => s.ServerType == "jalrivan");
            if (teamStatus == null)
            {
                return;
            }

            try
            {
                var settings = await teamStatus.GetMonitoringSettings(true);
                foreach (var member in settings.Spaces.Where(s => s.TeamMembers != null).SelectMany(s => s.TeamMembers).Where(m => m.IsTracked == null))
                {
                    member.IsTracked = true;
                }

                await teamStatus.SetMonitoringSettings(settings);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Cannot update the team status module");
            }
        }
    }
}
