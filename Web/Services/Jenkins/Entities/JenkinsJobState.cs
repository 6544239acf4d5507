/*
 * Lists Jenkins job states, including Disabled; None is the default zero.
 */
namespace Web.Services.Jenkins.Entities
{
    public enum JenkinsJobState
    {
        None,
        Success,
        Unstable,
        Failed,
        Disabled,
        Aborted,
    }
}
