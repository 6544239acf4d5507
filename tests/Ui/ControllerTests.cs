using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Messages;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Entities.Uri.V1;
using Jalrivan.Tests.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Web.Controllers;
using Web.Controllers.Api;
using Web.Models.Account;
using Web.Models.Home;
using Web.Models.Notifications;
using Web.Services;
using Web.Services.Exporter;
using Web.Services.Notification;
using NotificationIconType = Web.ViewModels.NotificationIconType;
using Xunit;

namespace Jalrivan.Tests.Ui;

public class ControllerTests
{
    private static T Value<T>(object result) => (T)((JsonResult)(result is IConvertToActionResult r ? r.Convert() : result)).Value;

    private static SettingsController Settings(TestModules host) => new(host.Configuration, new SettingsExporter(host.Configuration), host.Modules);

    private static SettingsViewModel Form(string proxyUrl) => new()
    {
        UiSettings = new UiSettings { ZoomFactor = 1.25 },
        NotificationSettings = new NotificationSettings { BuildNotificationLevel = BuildNotificationLevel.MyBuilds },
        BranchTrackingSettings = new BranchTrackingSettings(),
        StatusPollingInterval = 45,
        MetadataPollingInterval = 900,
        ManualProxyConfiguration = true,
        ProxyUrl = proxyUrl,
    };

    [Fact]
    public void AppSettingsRefuseANonHttpProxyAndReadBackAfterARestart()
    {
        var host = new TestModules();
        Assert.Throws<ServiceException>(() => Settings(host).SetAppSettings(Form("socks5://proxy:1080")));
        Assert.Throws<ServiceException>(() => Settings(host).SetAppSettings(Form("not a url")));
        Assert.Null(host.Configuration.GetOrCreateSettings<AppSettings>().ProxyUrl);

        Assert.IsType<OkResult>(Settings(host).SetAppSettings(Form(" http://proxy:3128 ")));

        // the older action name reads the same settings
        var read = Value<SettingsViewModel>(Settings(host.Restart()).AppSettings());
        Assert.Equal(("http://proxy:3128", true, 45, 900), (read.ProxyUrl, read.ManualProxyConfiguration, read.StatusPollingInterval, read.MetadataPollingInterval));
        Assert.Equal((1.25, BuildNotificationLevel.MyBuilds), (read.UiSettings.ZoomFactor, read.NotificationSettings.BuildNotificationLevel));
    }

    [Fact]
    public async Task SubscriptionInfoCarriesTheSubscriptionsStatusText()
    {
        var host = new TestModules();
        var subscriptions = new SubscriptionManager(host.Configuration);
        subscriptions.SetSubscription(new SubscriptionInfo { StatusDescription = "Community edition" });
        var controller = new AccountController(new Account(), host.Configuration, subscriptions, null);

        Assert.Equal("Community edition", Value<SubscriptionInfoModel>(await controller.GetSubscriptionInfo()).SubscriptionMessage);
    }

    [Fact]
    public async Task NotificationsCarryTheEntityLinkOfEntityNotifications()
    {
        var uri = new ServerTypeUri("demo").AddServer("s").AddSpace("p").AddBuildDefinitionSection().AddBuildDefinition("42");
        var list = new NotificationList { Revision = 7 };
        list.Notifications.Add(new RevisionedNotification { Revision = 6, Notification = new EntityNotification("Build failed", "ext", NotificationType.Generic, NotificationIconType.Jalrivan, uri, "http://ci/42") });
        list.Notifications.Add(new RevisionedNotification { Revision = 7, Notification = new Notification("Hello", "text", NotificationType.Generic, NotificationIconType.Jalrivan) });
        var controller = new NotificationsController(new Notifications(list), new Filter());

        var result = Value<NotificationListViewModel>(await controller.GetNotifications(5));

        Assert.Equal(7, result.Revision);
        Assert.Equal(("Build failed", "http://ci/42", uri), (result.Notifications[0].Title, result.Notifications[0].WebUrl, result.Notifications[0].EntityUri));
        Assert.Equal(("Hello", null, null), (result.Notifications[1].Title, result.Notifications[1].WebUrl, result.Notifications[1].EntityUri));
    }

    [Fact]
    public async Task ModulesDeleteRemovesTheModule()
    {
        var host = new TestModules();
        var demo = await ModuleTests.AddTrackedDemo(host);

        Assert.IsType<OkResult>(new ModulesController(host.Configuration, host.Modules).Delete(demo.InstanceId));

        Assert.Empty(host.Modules.GetServersIncludingNotConfigured());
    }

    private class Account : IJalrivanAccountManager
    {
        public Task UpdateClientRegistration() => Task.CompletedTask;
        public Task StartSignIn(string email) => Task.CompletedTask;
        public Task<CompleteSignInResponse> CompleteSignIn(string verificationCode) => Task.FromResult<CompleteSignInResponse>(null);
        public Task UpdateAccount(string firstName, string lastName) => Task.CompletedTask;
        public Task SignOut() => Task.CompletedTask;
        public bool IsSignedIn => false;
        public string UserEmail => null;
        public Task<string> GetAccessCode() => Task.FromResult("");
    }

    private class Notifications(NotificationList list) : INotificationManager
    {
        public void Start() { }
        public void Stop() { }
        public int GetCurrentRevision() => list.Revision;
        public NotificationList GetNotificationsSinceRevision(long revision) => list;
        public NotificationStatistics GetStatistics() => new();
    }

    private class Filter : INotificationFilter
    {
        public Notification[] GetUserSubscribedNotifications(IEnumerable<Notification> notifications, bool inFocusMode) => notifications.ToArray();
    }
}
