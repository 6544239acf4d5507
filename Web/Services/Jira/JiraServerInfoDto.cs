namespace Web.Services.Jira
{
    public class JiraServerInfoDto
    {
        /// <summary>
        /// Web address of the server, without a trailing slash; issue and filter links are built
        /// on it.
        /// </summary>
        public string BaseUrl { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// The version's parts, e.g. [9, 12, 2]; Jira Cloud's major number is 1000 or more.
        /// </summary>
        public int[] VersionNumbers { get; set; }

        /// <summary>
        /// "Cloud" or "Server"; older servers leave it out.
        /// </summary>
        public string DeploymentType { get; set; }
    }
}
