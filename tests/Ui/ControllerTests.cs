using Jalrivan.Entities.Uri.V1;
using Jalrivan.Tests.Dashboards;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Web.Controllers;
using Web.Models.Tfs;
using Web.Models.Notifications;
using Web.Services;
using Web.Services.Notification;
using Web.Services.Tfs;
using NotificationIconType = Web.ViewModels.NotificationIconType;
using Xunit;

namespace Jalrivan.Tests.Ui;

public class ControllerTests
{
    private static T Value<T>(object result) => (T)((JsonResult)(result is IConvertToActionResult r ? r.Convert() : result)).Value;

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
    public async Task AFailedTfsSaveShowsTheFormAgainWithItsUrlOptions()
    {
        var servers = new FakeServerCollection();
        var server = servers.Add(new FakeServer());
        var controller = new TfsController(null, null, servers, new Discoverer(), null);

        var result = (ViewResult)await controller.UpdateConnectionSettings(server.InstanceId, new TfsConnectionSettingsModel { Url = "http://[tfs", AutoDetectSettings = true });

        Assert.Equal(new[] { "http://tfs:8080/tfs/DefaultCollection" }, ((TfsConnectionSettingsModel)result.Model).UrlOptions);
        Assert.False(controller.ModelState.IsValid);
    }

    private class Discoverer : ITfsServersDiscoverer
    {
        public Uri[] GetKnownTfsCollectionUrls() => new[] { new Uri("http://tfs:8080/tfs/DefaultCollection") };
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
