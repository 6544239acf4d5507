/*
 * Lists pull request states; Active is the default zero value.
 */
namespace Web.Models
{
    public enum PullRequestStatus
    {
        Active,
        Abandoned,
        Completed
    }
}
