/*
 * Numbers each monitorable entity kind explicitly, so reordering members keeps the values.
 */
namespace Jalrivan.Entities.Monitoring.V2;

public enum MonitorableEntityType
{
    BuildDefinition = 0,
    WorkItemQuery = 1,
    ReleaseDefinition = 2,
    TeamMember = 3,
    PullRequest = 4,
    WorkItem = 5,
    Dashboard = 6
}
