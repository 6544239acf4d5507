/*
 * Serves notifications since a revision, plus current revision and statistics.
 */
using Jalrivan.Common;

namespace Web.Services.Notification
{
    public interface INotificationManager: IService
    {
        int GetCurrentRevision();
        NotificationList GetNotificationsSinceRevision(long revision);
        NotificationStatistics GetStatistics();
    }
}
