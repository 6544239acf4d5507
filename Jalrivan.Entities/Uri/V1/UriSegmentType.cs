/*
 * Numbers each kind of segment an entity URI can hold: server type, server and space, then entity
 * sections and the items under them.
 */
using System;

namespace Jalrivan.Entities.Uri.V1;

public enum UriSegmentType
{
    ServerType = 0,
    Server = 1,
    Space = 2,

    /// <summary>
    /// Each section value comes directly before its item value, for example WorkItemSection 7 then
    /// WorkItem 8.
    /// </summary>
    BuildDefinitionSection = 3,
    BuildDefinition = 4,
    BuildBranch = 5,
    Build = 6,
    WorkItemSection = 7,
    WorkItem = 8,
    WorkItemQuerySection = 9,
    WorkItemQuery = 10,
    ReleaseDefinitionSection = 11,
    ReleaseDefinition = 12,
    Release = 13,
    ReleaseEnvironment = 14,
    Notifications = 15,

    AlarmSection = 16,
    Alarm = 17,

    TeamMemberSection = 18,
    TeamMember = 19,

    PullRequestSection = 20,
    PullRequest = 21
}
