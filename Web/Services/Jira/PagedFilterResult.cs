namespace Web.Services.Jira
{
    /// <summary>
    /// One page of filter/search.
    /// </summary>
    public class PagedFilterResult<T>
    {
        public T[] Values { get; set; }

        public int Total { get; set; }

        public bool IsLast { get; set; }
    }
}
