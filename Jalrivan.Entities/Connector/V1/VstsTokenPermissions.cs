/*
 * Numbered token permission sets; Default is 0, the enum's default value.
 */
namespace Jalrivan.Entities.Connector.V1;

public enum VstsTokenPermissions
{
    Default = 0,
    BuildReleaseWorkItem = 1,
    BuildReleaseWorkItemPullRequest = 2,
    BuildReleaseWorkItemPullRequestTeams = 3
}
