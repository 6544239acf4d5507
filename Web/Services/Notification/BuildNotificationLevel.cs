/*
 * Orders build notification levels numerically, from None at 0 to AllBuilds at 100.
 */
namespace Web.Services.Notification
{
    public enum BuildNotificationLevel
    {
        None = 0,
        MyGatedBuilds = 10,
        MyBuilds = 20,
        AllBuilds = 100
    }
}
