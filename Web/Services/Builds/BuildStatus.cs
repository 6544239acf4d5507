/*
 * Lists common build states, marked ApiExposed; None is the default zero.
 */
using Jalrivan.Common;

namespace Web.Services.Builds
{
    [ApiExposed]
    public enum BuildStatus
    {
        None,
        Queued,
        Running,
        Succeeded,
        PartiallySucceeded,
        Failed,
        Canceled,
    }
}
