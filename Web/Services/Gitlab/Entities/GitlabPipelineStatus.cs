/*
 * Lists GitLab pipeline states; Unknown is zero, so unset values read as Unknown.
 */
namespace Web.Services.Gitlab.Entities
{
    public enum GitlabPipelineStatus
    {
        Unknown,
        Running,
        Pending,
        Success,
        Failed,
        Canceled,
        Skipped,
        Preparing,
        Scheduled,
        Created,
        Manual
    }
}
