/*
 * Pull request filter modes; Unknown is 0, so unset fields read Unknown.
 */
namespace Jalrivan.Entities.ActionCenter.V1;

public enum PullRequestFilterMode
{
    Unknown = 0,
    NeedsAttention = 1,
    Outgoing = 2,
}
