using Jalrivan.Entities.Uri.V1;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Web.Controllers;
using Web.Models.Notifications;
using Web.Services;
using Web.Services.Notification;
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
