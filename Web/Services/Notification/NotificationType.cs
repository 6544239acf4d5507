/*
 * Lists notification kinds, grouped as generic, build, work item, alert and activity, release, and
 * pull request events.
 */
namespace Web.Services.Notification
{
    public enum NotificationType
    {
        /// <summary>
        /// Generic is zero, so an unset type reads as Generic.
        /// </summary>
        Generic, // Generic message
        DashboardStatusChanged, // General notification

        // Entity notifications
        BuildStarted,
        BuildSucceeded,
        BuildPartiallySucceeded,
        BuildFailed,
        BuildDefinitionStatusChanged,

        WorkItemQueryStatusChanged,
        WorkItemAppeared,
        WorkItemChanged,

        Alert,
        InvestigationStarted,
        ReviewStarted,
        WorkingOnStarted,

        /// <summary>
        /// Release kinds mirror ReleaseStatus except None, NotStarted and Queued.
        /// </summary>
        ReleaseInProgress,
        ReleaseSucceeded,
        ReleasePartiallySucceeded,
        ReleaseFailed,
        ReleaseCanceled,
        ReleasePendingApproval,
        ReleaseRejected,
        ReleaseScheduled,

        PullRequestCreated
    }
}
