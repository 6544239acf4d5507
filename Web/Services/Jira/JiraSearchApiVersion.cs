/*
 * Distinguishes legacy and enhanced Jira search REST APIs; Unknown is zero.
 */
namespace Web.Services.Jira
{
    internal enum JiraSearchApiVersion
    {
        Unknown,
        LegacyRest2,
        EnhancedRest3
    }
}
