using Jalrivan.Entities.Uri.V1;
using Web.ViewModels;

namespace Web.Models.Notifications
{
    /// <summary>
    /// One notification; WebUrl and EntityUri are set for entity notifications only.
    /// </summary>
    public class NotificationViewModel
    {
        public NotificationIconType Icon { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string WebUrl { get; set; }
        public EntityUri EntityUri { get; set; }
    }
}
