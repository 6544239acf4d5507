/*
 * Holds the message text of one error reported in a query response.
 */
namespace Web.Services.Gitlab.Entities
{
    public class GitlabError
    {
        public string Message { get; set; }
    }
}
