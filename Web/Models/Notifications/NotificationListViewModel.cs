namespace Web.Models.Notifications
{
    public class NotificationListViewModel
    {
        public int Revision { get; set; }
        public NotificationViewModel[] Notifications { get; set; }
    }
}
