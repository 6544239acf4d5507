/*
 * Lists a module's states, with Unknown as the default zero value.
 */
namespace Web.Models.Home
{
    public enum ModuleStatusCode
    {
        Unknown,
        Online,
        Offline,
        NeedConfiguration
    }
}
