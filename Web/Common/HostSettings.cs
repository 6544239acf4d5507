using Microsoft.Extensions.Configuration;

namespace Web.Common
{
    /// <summary>
    /// The outside hosts that the code names. Each defaults to that address; the "Hosts" section of
    /// appsettings.json can point it elsewhere, such as a stand-in on this machine.
    /// </summary>
    public static class HostSettings
    {
        public static string TravisOrgApiUrl { get; set; } = "https://api.travis-ci.org/";
        public static string TravisComApiUrl { get; set; } = "https://api.travis-ci.com/";
        public static string AppVeyorApiUrl { get; set; } = "https://ci.appveyor.com/api/";
        public static string GithubApiUrl { get; set; } = "https://api.github.com";
        public static string AzureDevOpsUrl { get; set; } = "https://dev.azure.com/";
        public static string VstsProfileUrl { get; set; } = "https://app.vssps.visualstudio.com/_apis/profile/profiles/me?api-version=1.0";
        public static string OAuthBrokerUrl { get; set; } = "https://service.jalrivan.io/api/oauth/RequestAuthorization";
        public static string UpdatesUrl { get; set; } = "https://jalrivan.io/api/updates/notification";

        public static void Load(IConfiguration hosts)
        {
            TravisOrgApiUrl = hosts[nameof(TravisOrgApiUrl)] ?? TravisOrgApiUrl;
            TravisComApiUrl = hosts[nameof(TravisComApiUrl)] ?? TravisComApiUrl;
            AppVeyorApiUrl = hosts[nameof(AppVeyorApiUrl)] ?? AppVeyorApiUrl;
            GithubApiUrl = hosts[nameof(GithubApiUrl)] ?? GithubApiUrl;
            AzureDevOpsUrl = hosts[nameof(AzureDevOpsUrl)] ?? AzureDevOpsUrl;
            VstsProfileUrl = hosts[nameof(VstsProfileUrl)] ?? VstsProfileUrl;
            OAuthBrokerUrl = hosts[nameof(OAuthBrokerUrl)] ?? OAuthBrokerUrl;
            UpdatesUrl = hosts[nameof(UpdatesUrl)] ?? UpdatesUrl;
        }
    }
}
