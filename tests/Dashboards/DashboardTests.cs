using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Service.Clients.Events;
using Jalrivan.Tests.Libraries;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Web.Models;
using Web.Services;
using Web.Services.ActionCenter;
using Web.Services.Builds;
using Web.Services.Notification;
using Web.ViewModels;
using Web.ViewModels.V3;
using Xunit;

namespace Jalrivan.Tests.Dashboards;

#pragma warning disable CS0618 // ISystemClock is what the services take
public class DashboardTests : IDisposable
{
    private readonly string dataFolder = Directory.CreateTempSubdirectory("jalrivan-dash-").FullName;
    private readonly ConfigurationManager configuration;
    private readonly SubscriptionManager subscription;
    private readonly FakeServerCollection servers = new();
    private readonly FakeSharedState sharedState = new();
    private readonly DashboardService dashboards;

    public DashboardTests()
    {
        TestJson.EnsureInitialized();
        configuration = new ConfigurationManager(new EphemeralDataProtectionProvider(), dataFolder);
        configuration.Start();
        subscription = new SubscriptionManager(configuration);
        subscription.Start();
        var clock = new SystemClock();
        var actionCenter = new ActionCenter(servers, subscription, new EntityRuleFilter(), clock);
        dashboards = new DashboardService(configuration, servers, subscription, sharedState, actionCenter,
            new DashboardInfoStreamedRepository(null, null), null, clock);
        dashboards.Start();
    }

    public void Dispose()
    {
        dashboards.Stop();
        Directory.Delete(dataFolder, true);
    }

    [Fact]
    public async Task TrayStatusFollowsTheServerState()
    {
        var demo = servers.Add(new FakeServer(("ci", BuildStatus.Failed, "1")));
        var tray = await dashboards.GetDashboardViewModel();
        Assert.Equal((Severity.Critical, true), (tray.Severity, tray.NeedsAttention));

        var revision = dashboards.StateRevision;
        servers.Change(demo, ("ci", BuildStatus.Succeeded, "2"));
        Assert.True(dashboards.StateRevision > revision);
        tray = await dashboards.GetDashboardViewModel();
        Assert.Equal((Severity.Ok, false), (tray.Severity, tray.NeedsAttention));

        subscription.SetSubscription(new SubscriptionInfo { TrialLockOut = true });
        tray = await dashboards.GetDashboardViewModel();
        Assert.Equal((Severity.Warning, true), (tray.Severity, tray.NeedsAttention));
        subscription.SetSubscription(new SubscriptionInfo());

        var unconfigured = new FakeServer();
        unconfigured.ViewModel = new ServerViewModel(default, unconfigured.InstanceId, ServerStatus.NeedConfiguration, "Not configured", "Jenkins");
        servers.Add(unconfigured);
        tray = await dashboards.GetDashboardViewModel();
        Assert.Equal((Severity.Warning, true), (tray.Severity, tray.NeedsAttention));
    }

    [Fact]
    public async Task DefaultDashboardWatchesWhatIsMonitoredWhenCreated()
    {
        servers.Add(new FakeServer(("ci", BuildStatus.Failed, "1"), ("nightly", BuildStatus.Succeeded, "2")));

        var created = await dashboards.CreateDashboardWithDefaultTemplate("My Dashboard");
        servers.Add(new FakeServer(("later", BuildStatus.Failed, "3")));

        Assert.Equal("My Dashboard", Assert.Single(await dashboards.GetCurrentDashboards()).Name);
        var reloaded = new ConfigurationManager(new EphemeralDataProtectionProvider(), dataFolder);
        reloaded.Start();
        var stored = reloaded.GetOrCreateSettings<DashboardSettings>(created.Id);
        var panelSettings = Assert.IsType<EntityListPanelSettings>(Assert.Single(stored.Panels));
        Assert.All(panelSettings.Rules, r => Assert.Equal(stored.EntityGroups.First().Id, r.EntityGroupId));

        var dashboard = Assert.Single((await dashboards.GetDashboardCollectionViewModel()).Dashboards);
        var panel = Assert.IsType<EntityListPanelViewModel>(Assert.Single(dashboard.Panels));
        Assert.Equal(new[] { "ci", "nightly" }, panel.Entities.Select(e => e.Name).Order());
        Assert.Equal((Severity.Critical, true), (dashboard.Severity, dashboard.NeedsAttention));
    }

    [Fact]
    public async Task CommunityEditionShowsOnlyItsLimitOfBuilds()
    {
        servers.Add(new FakeServer(Enumerable.Range(1, 7).Select(i => ($"build{i}", BuildStatus.Failed, "1")).ToArray()));
        await dashboards.CreateDashboardWithDefaultTemplate("My Dashboard");

        subscription.SetSubscription(new SubscriptionInfo { FeatureLevel = FeatureLevel.Community });
        var collection = await dashboards.GetDashboardCollectionViewModel();
        var panel = (EntityListPanelViewModel)collection.Dashboards.Single().Panels.Single();
        Assert.Equal((5, 2), (panel.Entities.Count, collection.FeatureLimits.HiddenCount));
        Assert.Equal(5, (await dashboards.GetDashboardViewModel()).Servers.Single().State.Entities.Count);

        subscription.SetSubscription(new SubscriptionInfo { FeatureLevel = FeatureLevel.Pro, HasActiveSubscription = true });
        collection = await dashboards.GetDashboardCollectionViewModel();
        panel = (EntityListPanelViewModel)collection.Dashboards.Single().Panels.Single();
        Assert.Equal((7, 0), (panel.Entities.Count, collection.FeatureLimits.HiddenCount));
    }

    [Fact]
    public async Task BuildFailureNotifiesUnlessTheSettingsTurnNotificationsOff()
    {
        var demo = servers.Add(new FakeServer(("ci", BuildStatus.Succeeded, "1")));
        var notifications = new NotificationManager(dashboards, new NotificationBuilder(), new NotificationFilter(configuration), sharedState);
        notifications.Start();
        await dashboards.CreateDashboardWithDefaultTemplate("My Dashboard");

        servers.Change(demo, ("ci", BuildStatus.Succeeded, "1"), ("ci", BuildStatus.Failed, "2"));
        await WaitFor(() => notifications.GetStatistics().Total == 1);
        var list = notifications.GetNotificationsSinceRevision(0);
        var build = Assert.IsType<BuildNotification>(Assert.Single(list.Notifications).Notification);
        Assert.Equal((NotificationType.BuildFailed, "ci", "2"), (build.Type, build.Title, build.Build.Id));

        configuration.SaveSettings(NotificationFilter.SettingsKey, new NotificationSettings { Enabled = false });
        servers.Change(demo, ("ci", BuildStatus.Succeeded, "3"));
        await WaitFor(() => notifications.GetStatistics().Total == 2);
        Assert.Empty(notifications.GetNotificationsSinceRevision(list.Revision).Notifications);
        notifications.Stop();
    }

    [Fact]
    public void AStateRequestKeepsASpaceWhoseOnlyMatchesAreTeamMembers()
    {
        var metadata = new ServerMetadata("tfs", "s", "S", null, null,
            new[] { new SpaceMetadata("p", "P", null, teamMembers: new[] { new TeamMemberMetadata("ann", "Ann", null, null) }) }, true, "1");

        var request = StateUtils.ConvertToRequest(metadata, teamMemberFilter: m => true);

        Assert.Equal("ann", Assert.Single(Assert.Single(request.Spaces).TeamMembers).Id);
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }
}
