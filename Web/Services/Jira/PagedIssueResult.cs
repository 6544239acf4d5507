namespace Web.Services.Jira
{
    /// <summary>
    /// Result of the legacy search (rest/api/2/search).
    /// </summary>
    public class PagedIssueResult<T>
    {
        public T[] Issues { get; set; }
    }
}
