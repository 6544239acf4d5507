namespace Web.Services.Jenkins.Entities
{
    public class JenkinsChangeSetDto
    {
        public JenkinsChangeSetItemDto[] Items { get; set; }
    }

    public class JenkinsChangeSetItemDto
    {
        public JenkinsAuthorDto Author { get; set; }
    }

    public class JenkinsAuthorDto
    {
        /// <summary>
        /// The user's page, ending in the user id, e.g. "http://jenkins/user/jdoe".
        /// </summary>
        public string AbsoluteUrl { get; set; }

        public string FullName { get; set; }
    }
}
