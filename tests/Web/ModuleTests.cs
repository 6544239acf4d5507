using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Entities.Uri.V1;
using Jalrivan.Entities.Events.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Service.Clients.Events;
using Newtonsoft.Json;
using Web.Services;
using Web.Services.Exporter;
using Web.ViewModels;
using Web.Models;
using Web.Services.PushMonitoring;
using Web.Services.Teams;
using Xunit;

namespace Jalrivan.Tests.Web;

public class ModuleTests
{
    internal static async Task<IServerManager> AddTrackedDemo(TestModules host)
    {
        var demo = host.Modules.AddServer("demo");
        var settings = await demo.GetMonitoringSettings();
        foreach (var definition in settings.Spaces.SelectMany(s => s.BuildDefinitions))
        {
            definition.IsTracked = true;
        }

        await demo.SetMonitoringSettings(settings);
        return demo;
    }

    [Fact]
    public async Task ExportedModulesComeBackOnImportWithoutCredentialsUnlessTheSameConnectionIsThere()
    {
        var host = new TestModules();
        var module = host.Modules.AddServer("tfs");
        await module.SetConnectionSettings(new TfsConnectionSettings { CollectionUrl = "http://tfs/", Credentials = new PasswordCredentials("me", "secret") }, skipVerification: true);
        var options = new ImportExportOptions { AppSettings = true, DashboardSettings = true };

        var json = JsonConvert.SerializeObject(new SettingsExporter(host.Configuration).Export(options), JsonSerializerUtils.FormattedSettings);
        Assert.DoesNotContain("secret", json);

        var other = new TestModules();
        new SettingsExporter(other.Configuration).Import(JsonConvert.DeserializeObject<ExportedSettings>(json, JsonSerializerUtils.FormattedSettings), options);
        other.Modules.Restart();
        var imported = Assert.Single(other.Modules.GetServersIncludingNotConfigured());
        Assert.Equal(module.InstanceId, imported.InstanceId);
        var connection = Assert.IsType<TfsConnectionSettings>(imported.GetConnectionSettings());
        Assert.Equal(("http://tfs/", null), (connection.CollectionUrl, connection.Credentials));

        new SettingsExporter(host.Configuration).Import(JsonConvert.DeserializeObject<ExportedSettings>(json, JsonSerializerUtils.FormattedSettings), options);
        var kept = (TfsConnectionSettings)host.Configuration.GetOrCreateSettings<Jalrivan.Entities.Monitoring.V2.ServerSettings>(ServerManager.GetSettingsKey("tfs", module.InstanceId)).Connection;
        Assert.Equal("secret", ((PasswordCredentials)kept.Credentials).Password.GetValue());
    }
}

public class EntityRuleFilterTests
{
    [Fact]
    public async Task RulesMatchBySeverityAndBranch()
    {
        var demo = await ModuleTests.AddTrackedDemo(new TestModules());
        var entities = (await demo.GetServerViewModel()).State.Entities;
        var filter = new global::Web.Services.ActionCenter.EntityRuleFilter();
        var context = new global::Web.Services.ActionCenter.EntityFilterContext(new Microsoft.AspNetCore.Authentication.SystemClock());
        bool Matches(string entity, Severity? min = null, string branchRegex = null, bool invert = false) =>
            filter.MatchesFilter(entities.Single(e => e.Uri.ToString().EndsWith(entity)), new()
            {
                CommonEntityFilter = new() { MinSeverity = min },
                BuildFilter = new() { BranchFilterRegex = branchRegex, InvertBranchFilterRegex = invert },
            }, context);

        Assert.True(Matches("ext/~all", Severity.Critical));
        Assert.False(Matches("web/~all", Severity.Critical));
        Assert.True(Matches("integration/master", branchRegex: "^MASTER$"));
        Assert.False(Matches("integration/master", branchRegex: "^master$", invert: true));
        Assert.True(Matches("web/~all", branchRegex: "^nothing$"));
    }
}

public class ConfigurationTests
{
    [Fact]
    public void SettingsAreReadBackAfterARestartWithProtectedValuesEncryptedOnDisk()
    {
        var host = new TestModules();
        Assert.True(host.Configuration.IsFirstStart);
        var app = host.Configuration.GetOrCreateSettings<AppSettings>();
        app.ClientSecret = new Jalrivan.Entities.Common.V1.ProtectedString("s3cret");
        app.ProxyUrl = "http://proxy.local:8080/";
        host.Configuration.SaveSettings(app);

        Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(host.Configuration.DataFolder, "settings", "App.json")));
        var again = host.Restart().Configuration;
        Assert.False(again.IsFirstStart);
        var read = again.GetOrCreateSettings<AppSettings>();
        Assert.Equal(("s3cret", "http://proxy.local:8080/", host.Configuration.ClientId), (read.ClientSecret.GetValue(), read.ProxyUrl, again.ClientId));
    }
}

/// <summary>
/// Space events from the hub reach the listeners of the space; team presence is read from the team
/// state of the service.
/// </summary>
public class PushMonitoringTests
{
    private sealed class FakeHub : IClientHubConnection, IHubSender, IDisposable
    {
        public Func<Event<IMonitoringEventContent>, Task> Handler { get; private set; }
        public List<string> Sent { get; } = new();
        public bool Disposed { get; private set; }
        public bool IsConnected => true;
        public event EventHandler<EventArgs> Reconnected;
        public void Reconnect() => Reconnected?.Invoke(this, EventArgs.Empty);

        public async Task<bool> ExecuteIfConnected(Func<IHubSender, Task> action)
        {
            await action(this);
            return true;
        }

        public Task<IDisposable> SubscribeAndWatchEvent<TEvent>(Func<IHubSender, Task> subscribeHandler, string eventReceiverMethodName, Func<TEvent, Task> handler)
        {
            Handler = e => handler((TEvent)(object)e);
            return Task.FromResult<IDisposable>(this);
        }

        public Task SendCoreAsync(string methodName, object[] args) => SendAsync(methodName);
        public Task SendAsync(string methodName)
        {
            Sent.Add(methodName);
            return Task.CompletedTask;
        }

        public Task SendAsync<T1>(string methodName, T1 arg1) => SendAsync(methodName);
        public Task SendAsync<T1, T2>(string methodName, T1 arg1, T2 arg2) => SendAsync(methodName);
        public void Dispose() => Disposed = true;
    }

    private sealed class Listener(Func<Task> onChanged = null) : ISpaceEventListener
    {
        public int Changes { get; private set; }

        public Task OnEntityChanged(EntityUri uri)
        {
            Changes++;
            return onChanged?.Invoke() ?? Task.CompletedTask;
        }

        public Task OnSpaceNotificationLevelChanged(SpaceUri spaceUri, MonitorableEntityType[] typesWithNotifications) => Task.CompletedTask;
    }

    private sealed class NoTeamState : IJalrivanServiceClient
    {
        public Task<T> ApiGet<T>(string uri) => Task.FromResult(default(T));
        public Task<T> ApiGet<T>(string uri, CancellationToken cancellationToken) => Task.FromResult(default(T));
        public Task ApiPost(string uri, object body) => Task.CompletedTask;
        public Task<T> ApiPost<T>(string uri, object body) => Task.FromResult(default(T));
        public Task<T> ApiPost<T>(string uri, object body, CancellationToken cancellationToken) => Task.FromResult(default(T));
    }

    [Fact]
    public async Task AChangeReachesEachListenerOfItsSpaceUntilItsSubscriptionEndsAndStopLetsGoOfTheHub()
    {
        var hub = new FakeHub();
        var manager = new SpaceNotificationManager(hub);
        var restarts = 0;
        manager.MonitoringRestarted += (_, _) => restarts++;
        manager.Start();
        var space = new ServerTypeUri("tfs").AddServer("s").AddSpace("p");
        Task Change() => hub.Handler(new Event<IMonitoringEventContent>(1, EventAction.Updated, new ChangedEntity { EntityUri = space.AddBuildDefinitionSection().AddBuildDefinition("1") }));

        // A space named twice is watched once: one disposal ends it and tells the hub.
        var twice = new Listener();
        await (await manager.SubscribeToSpaceEvents([space, space], twice)).DisposeAsync();
        await Change();
        Assert.Equal((0, "SubscribeToMonitoringEvents,UnsubscribeFromMonitoringEvents"), (twice.Changes, string.Join(",", hub.Sent)));

        // A listener that ends its subscription on the change keeps it from no other listener.
        IAsyncDisposable leavingSubscription = null;
        Listener leaving = new(() => leavingSubscription.DisposeAsync().AsTask()), staying = new();
        leavingSubscription = await manager.SubscribeToSpaceEvents([space], leaving);
        await manager.SubscribeToSpaceEvents([space], staying);
        await Change();
        Assert.Equal((1, 1), (leaving.Changes, staying.Changes));

        manager.Stop();
        hub.Reconnect();
        Assert.Equal((true, 0), (hub.Disposed, restarts));
    }

    [Fact]
    public async Task TeamMembersWithoutAnyTeamStateYetHaveNoClient()
    {
        var teamId = Guid.NewGuid();
        var member = Guid.NewGuid().ToString("N");
        var request = new ServerStateRequest { Spaces = [new SpaceStateRequest { Id = teamId.ToString("N"), TeamMembers = [new TeamMemberRequest { Id = member }] }] };

        var state = await new JalrivanServiceAdapter(new NoTeamState(), null).GetState(request, CancellationToken.None);

        var only = Assert.Single(Assert.Single(state.Spaces).TeamMembers);
        Assert.Equal((member, Guid.Empty), (only.Id, only.PrimaryClient.ClientId));
    }
}
