using System;
using System.Collections.Generic;
using System.Linq;

namespace Web.Services.Notification
{
    /// <summary>
    /// Applies the user's NotificationSettings: nothing when they are off or in focus mode (unless
    /// ShowInFocusMode), and build notifications only down to BuildNotificationLevel.
    /// </summary>
    public class NotificationFilter : INotificationFilter
    {
        public const string SettingsKey = "Notifications";

        private readonly IConfigurationManager configurationManager;

        public NotificationFilter(IConfigurationManager configurationManager)
        {
            this.configurationManager = configurationManager;
        }

        public Notification[] GetUserSubscribedNotifications(IEnumerable<Notification> notifications, bool inFocusMode)
        {
            var settings = this.configurationManager.GetOrCreateSettings<NotificationSettings>(SettingsKey);
            if (!settings.Enabled || (inFocusMode && !settings.ShowInFocusMode))
            {
                return Array.Empty<Notification>();
            }

            return notifications.Where(n => n is not BuildNotification build || IsSubscribed(build, settings.BuildNotificationLevel)).ToArray();
        }

        private static bool IsSubscribed(BuildNotification notification, BuildNotificationLevel level)
        {
            return level switch
            {
                BuildNotificationLevel.AllBuilds => true,
                BuildNotificationLevel.MyBuilds => notification.Build.IsTriggeredByCurrentUser,
                BuildNotificationLevel.MyGatedBuilds => notification.Build.IsTriggeredByCurrentUser && notification.Build.IsPrivateBuild,
                _ => false
            };
        }
    }
}
