/*
 * Immutable outcome of a filter check: a match carries no reason, while a no-match must carry a
 * non-empty one. The private constructor makes Match and NoMatch the only ways to build a result.
 */
namespace Web.Services.ActionCenter;

public class FilterEvaluationResult
{
    public bool Matched { get; }
    
    public string? Reason { get; }

    private FilterEvaluationResult(bool matched, string? reason)
    {
        Matched = matched;
        Reason = reason;
    }

    public static FilterEvaluationResult Match() => new(true, null);
    
    public static FilterEvaluationResult NoMatch(string reason)
    {
        // Null and empty reasons are both rejected, so Reason is non-null on every no-match
        // result.
        if (string.IsNullOrEmpty(reason))
        {
            throw new ArgumentException("Reason must be provided for non-matching result", nameof(reason));
        }
        
        return new FilterEvaluationResult(false, reason);
    }
}
