namespace Jalrivan.Entities.Monitoring.V2;

/// <summary>
/// Picks which work item changes trigger notifications; predicted matches may be false positives
/// and are posted at Info severity.
/// </summary>
public enum WorkItemQueryMode
{
    /// <summary>
    /// The monitor will post notifications when work items that match the query criteria appear in or disappear from search results.
    /// </summary>
    ShowWorkItems = 0,

    /// <summary>
    /// The monitor will post notifications when any work item that matches the query changes.
    /// Additionally, if the PredictedProperies is not empty, we will post notifications
    /// when any work item that does not match the query changes such that it will start matching the query.
    /// Those predictions can produce false positives, and the notifications created that way will be low in severity (Info).
    /// </summary>
    ShowChanges = 1
}
