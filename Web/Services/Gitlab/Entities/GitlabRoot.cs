/*
 * Root of the response data, where each property maps to one top-level field that a query may
 * request.
 */
namespace Web.Services.Gitlab.Entities
{
    public class GitlabRoot
    {
        public GitlabCollection<GitlabProject> Projects { get; set; }

        public GitlabUser CurrentUser { get; set; }

        public GitlabMetadata Metadata { get; set; }

        public GitlabUserState User { get; set; }
    }
}
