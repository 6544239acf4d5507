/*
 * Grades a monitor's status; Unknown is the default zero value.
 */
namespace Web.Models.Home
{
    public enum MonitorStatusCode
    {
        Unknown,
        Ok,
        Warning,
        Error
    }
}
