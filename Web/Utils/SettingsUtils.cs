namespace Web.Utils
{
    public static class SettingsUtils
    {
        /// <summary>
        /// A server address typed without a scheme ("build:8080") gets "http://".
        /// </summary>
        public static string EnsureUrlSchema(string url)
        {
            if (string.IsNullOrEmpty(url) || url.Contains("://"))
            {
                return url;
            }

            return "http://" + url;
        }
    }
}
