/*
 * Keeps the notifications the user subscribed to, given focus mode.
 */
namespace Web.Services.Notification
{
    public interface INotificationFilter
    {
        Notification[] GetUserSubscribedNotifications(System.Collections.Generic.IEnumerable<Notification> notifications, bool inFocusMode);
    }
}
