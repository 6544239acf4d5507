namespace Web.Utils
{
    public static class SettingsUtils
    {
        /// <summary>
        /// Puts http:// before an address typed without a scheme, e.g. "host:8111" becomes
        /// "http://host:8111"; an address with a scheme is returned as it is.
        /// </summary>
        public static string EnsureUrlSchema(string url)
        {
            return url.Contains("://") ? url : "http://" + url;
        }
    }
}
