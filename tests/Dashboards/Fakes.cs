using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Messages;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Web.Common;
using Web.Models;
using Web.Services;
using Web.Services.ActionCenter;
using Web.Services.Builds;
using Web.Services.Spaces;
using Web.ViewModels;

namespace Jalrivan.Tests.Dashboards;

/// <summary>
/// A demo module with one space; each build goes to its definition's "~all" branch, in order.
/// </summary>
internal class FakeServer : IServerManager
{
    public FakeServer(params (string Definition, BuildStatus Status, string BuildId)[] builds)
    {
        SetBuilds(builds);
    }

    public ServerViewModel ViewModel { get; set; }
    public ServerMonitoringSettings MonitoringSettings { get; private set; }
    public Guid InstanceId { get; } = Guid.NewGuid();
    public string ServerType => "demo";
    public bool NotificationsSupported => false;

    public event EventHandler<ValueChangedEvent<ServerViewModel>> StateChanged { add { } remove { } }
    public event EventHandler ConnectionSettingsChanged { add { } remove { } }
    public event EventHandler<ValueChangedEvent<ServerMetadata>> MetadataChanged { add { } remove { } }

    public void SetBuilds(params (string Definition, BuildStatus Status, string BuildId)[] builds)
    {
        var id = InstanceId.ToString("N");
        var definitions = builds.GroupBy(b => b.Definition).ToArray();
        var metadata = new ServerMetadata(ServerType, id, "Demo", null, null,
            new[] { new SpaceMetadata("space", "Space", null, buildDefinitions: definitions.Select(d => new BuildDefinitionMetadata(d.Key, d.Key, null, null))) },
            false, "1");
        var state = new ServerState(id, ServerType, new[]
        {
            new SpaceState("space", buildDefinitions: definitions.Select(d => new BuildDefinitionState(d.Key,
                new BuildBranchState(BuildBranchState.AllBranchesId, d.Select(b => new BuildState(b.BuildId, b.Status, DateTime.UtcNow, null, null, false, null))))))
        });
        MonitoringSettings = new ServerMonitoringSettings
        {
            ServerUri = new ServerTypeUri(ServerType).AddServer(id),
            Spaces = { new SpaceMonitoringSettings { Id = "space", BuildDefinitions = definitions.Select(d => new BuildDefinitionMonitoringSettings { Id = d.Key, IsTracked = true }).ToList() } }
        };
        var stateViewModel = new ServerStateViewModel(state, metadata, MonitoringSettings, TeamState.Empty, new EntityStatesDictionary(),
            Jalrivan.Entities.Common.V1.EntitySortOptions.Default, false, new BranchTrackingSettings(), new DashboardContext(null, Array.Empty<User>()));
        ViewModel = new ServerViewModel(ConnectionSettingType.Unknown, InstanceId, stateViewModel);
    }

    public Task<ServerViewModel> GetServerViewModel() => Task.FromResult(ViewModel);
    public Task<ServerMonitoringSettings> GetMonitoringSettings(bool forceRefresh = false) => Task.FromResult(MonitoringSettings);
    public Task<bool> IsConfigured() => Task.FromResult(true);
    public Task Refresh() => Task.CompletedTask;
    public Task ForceRefresh() => Task.CompletedTask;

    public Task<ServerConnectionInfo> GetServerConnectionInfo() => throw new NotImplementedException();
    public Task<ServerUri> GetServerUri() => throw new NotImplementedException();
    public Task VerifyConnection(IConnectionSettings connectionSettings) => throw new NotImplementedException();
    public IConnectionSettings GetConnectionSettings() => throw new NotImplementedException();
    public Task SetConnectionSettings(IConnectionSettings connectionSettings, bool skipVerification = false) => throw new NotImplementedException();
    public Task SetMonitoringSettings(ServerMonitoringSettings serverMonitoringSettings) => throw new NotImplementedException();
    public Task Acknowledge(IEnumerable<EntityUri> uris, DateTime? expiresAt) => throw new NotImplementedException();
    public Task UnAcknowledge(IEnumerable<EntityUri> uris) => throw new NotImplementedException();
    public Task<ServerConfigViewModel> GetServerConfigViewModel() => throw new NotImplementedException();
    public Task<ServerStatisticsReport> GetStatistics() => throw new NotImplementedException();
    public Task QueueNewBuild(BuildBranchUri uri) => throw new NotImplementedException();
    public Task HideEntity(EntityUri uri) => throw new NotImplementedException();
    public Task RestoreHiddenBranches(BuildUri uri) => throw new NotImplementedException();
    public Task EnableNotifications(List<SpaceUri> spaceUris, List<Guid> teamIds) => throw new NotImplementedException();
    public Task DisableNotifications(List<SpaceUri> spaceUris, List<Guid> teamIds) => throw new NotImplementedException();
    public Task StartInvestigation(EntityUri uri) => throw new NotImplementedException();
    public Task StopMyInvestigations(EntityUri uri) => throw new NotImplementedException();
    public Task ResumeInvestigation(EntityUri uri, Guid investigationId) => throw new NotImplementedException();
    public Task SetInvestigationComment(EntityUri uri, Guid investigationId, string comment) => throw new NotImplementedException();
}

internal class FakeServerCollection : IServerCollectionManager
{
    private readonly List<IServerManager> servers = new();

    public long StateRevision { get; private set; }
    public event EventHandler<ValueChangedEvent<ServerViewModel>> ServerStateChanged;
    public event EventHandler<ValueChangedEvent<ServerMetadata>> ServerMetadataChanged { add { } remove { } }
    public event EventHandler ServerListChanged;

    public T Add<T>(T server) where T : IServerManager
    {
        servers.Add(server);
        ServerListChanged?.Invoke(this, EventArgs.Empty);
        return server;
    }

    /// <summary>
    /// Gives the server new builds and tells the listeners, as a poll would.
    /// </summary>
    public void Change(FakeServer server, params (string Definition, BuildStatus Status, string BuildId)[] builds)
    {
        var old = server.ViewModel;
        server.SetBuilds(builds);
        StateRevision++;
        ServerStateChanged?.Invoke(this, new ValueChangedEvent<ServerViewModel>(old, server.ViewModel));
    }

    public IEnumerable<IServerManager> GetServersIncludingNotConfigured() => servers.ToArray();
    public Task<IEnumerable<IServerManager>> GetConfiguredServers() => Task.FromResult<IEnumerable<IServerManager>>(servers.ToArray());
    public IServerManager GetServerManager(Guid instanceId) => servers.Single(s => s.InstanceId == instanceId);

    public IServerManager AddServer(string serverType) => throw new NotImplementedException();
    public Task<IServerManager> GetServer(ServerUri serverUri) => throw new NotImplementedException();
    public void DeleteServer(Guid moduleInstanceId) => throw new NotImplementedException();
    public void SetOrder(IEnumerable<Guid> instanceOrder) => throw new NotImplementedException();
    public void Restart() => throw new NotImplementedException();
    public void Start() { }
    public void Stop() { }
}

internal class FakeSharedState : ISharedStateManager
{
    private SharedUserState state = new();

    public event EventHandler SpaceChanged { add { } remove { } }
    public event EventHandler UserStatesChanged;

    public SharedUserState GetMyUserState() => new() { FocusModeSinceDate = state.FocusModeSinceDate };

    public Task SetMyUserState(SharedUserState newState)
    {
        state = new SharedUserState { FocusModeSinceDate = newState.FocusModeSinceDate };
        UserStatesChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<Guid> AddInvestigation(SpaceUri spaceUri, Investigation investigation) => throw new NotImplementedException();
    public Task ResumeInvestigation(SpaceUri spaceUri, Guid investigationId) => throw new NotImplementedException();
    public Task SetInvestigationComment(SpaceUri spaceUri, Guid investigationId, string comment) => throw new NotImplementedException();
    public Task StopInvestigation(SpaceUri spaceUri, Guid investigationId) => throw new NotImplementedException();
    public SharedSpaceState GetSpaceState(SpaceUri spaceUri) => throw new NotImplementedException();
    public void SetTrackedSpacesForServer(ServerUri serverUri, SpaceUri[] spaceUris) => throw new NotImplementedException();
    public void Start() { }
    public void Stop() { }
}
