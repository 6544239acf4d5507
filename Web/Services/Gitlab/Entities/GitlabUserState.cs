/*
 * Merge requests linked to one user, with each role (assigned, review requested, authored) paged
 * separately.
 */
namespace Web.Services.Gitlab.Entities
{
    public class GitlabUserState
    {
        public GitlabCollection<MergeRequest> AssignedMergeRequests { get; set; }

        public GitlabCollection<MergeRequest> ReviewRequestedMergeRequests { get; set; }

        public GitlabCollection<MergeRequest> AuthoredMergeRequests { get; set; }
    }
}
