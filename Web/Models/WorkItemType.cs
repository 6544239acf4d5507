/*
 * Lists work item kinds; Issue is zero, so unset values read as Issue.
 */
namespace Web.Models
{
    public enum WorkItemType
    {
        Issue,
        Bug,
        Task,
        PullRequest,
    }
}
