/*
 * Gives why a build was cancelled; UserCancelled is the default zero.
 */
namespace Web.Services.Tfs
{
    public enum CancellationReason
    {
        UserCancelled,
        TimedOut,
        Unknown
    }
}
