/*
 * Pagination state: EndCursor marks the last item returned, and HasNextPage tells whether more
 * items follow.
 */
namespace Web.Services.Gitlab.Entities
{
    public class GitlabPageInfo
    {
        public string EndCursor { get; set; }
        
        public bool HasNextPage { get; set; }
    }
}
