namespace Web.Services.Jira
{
    /// <summary>
    /// Jira Cloud identifies users by AccountId, Jira Server and Data Center by Name and Key; any
    /// field may be missing.
    /// </summary>
    public class JiraUserDto
    {
        public string AccountId { get; set; }

        public string Name { get; set; }

        public string Key { get; set; }

        public string EmailAddress { get; set; }

        public string DisplayName { get; set; }
    }
}
