using Web.Services;
using Web.Services.Notification;

namespace Web.Models.Home
{
    /// <summary>
    /// The settings form of Home/Settings and api/settings; polling intervals are in seconds.
    /// </summary>
    public class SettingsViewModel
    {
        public UiSettings UiSettings { get; set; }
        public NotificationSettings NotificationSettings { get; set; }
        public BranchTrackingSettings BranchTrackingSettings { get; set; }
        public int StatusPollingInterval { get; set; }
        public int MetadataPollingInterval { get; set; }
        public string ProxyUrl { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public bool ManualProxyConfiguration { get; set; }
        public bool Eap { get; set; }
        public bool ExtendedLogging { get; set; }
        public bool EnableCEP { get; set; }
    }
}
