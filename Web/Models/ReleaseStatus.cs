/*
 * Lists release states; None is zero, so an unset value reads as None.
 */
namespace Web.Models
{
    public enum ReleaseStatus
    {
        None,
        NotStarted,
        InProgress,
        Succeeded,
        PartiallySucceeded,
        Failed,
        Canceled,
        PendingApproval,
        Rejected,
        Queued,
        Scheduled
    }
}
