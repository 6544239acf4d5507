namespace Web.Services.Jira
{
    /// <summary>
    /// Result of the enhanced search (rest/api/3/search/jql).
    /// </summary>
    public class SearchAndReconcileResults<T>
    {
        public T[] Issues { get; set; }
    }
}
