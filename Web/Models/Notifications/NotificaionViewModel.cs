/*
 * Carries a notification's title, message text and icon type for display.
 */
using Web.ViewModels;

namespace Web.Models.Notifications
{
    public class NotificaionViewModel
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public NotificationIconType Icon { get; set; }
    }
}
