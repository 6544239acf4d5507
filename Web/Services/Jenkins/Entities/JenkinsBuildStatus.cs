/*
 * Lists Jenkins build results; None is the default zero value.
 */
namespace Web.Services.Jenkins.Entities
{
    public enum JenkinsBuildStatus
    {
        None,
        Other,
        Success,
        Unstable,
        Failure,
        Aborted
    }
}
