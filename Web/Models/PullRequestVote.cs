/*
 * Encodes reviewer votes with fixed numbers, from None 0 to Approve 4.
 */
using Jalrivan.Common;

namespace Web.Models
{
    public enum PullRequestVote
    {
        None = 0,
        Reject = 1,
        WaitForAuthor = 2,
        ApproveWithSuggestions = 3,
        Approve = 4
    }
}
