namespace Web.Services.Jira
{
    public class JiraFilterDto
    {
        /// <summary>
        /// Numeric, but sent as a string.
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
