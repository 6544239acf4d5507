/*
 * Lists server connection states; Unknown is the default zero value.
 */
namespace Web.ViewModels
{
    public enum ServerStatus
    {
        Unknown,
        Online,
        Loading,
        Offline,
        NeedConfiguration
    }
}
