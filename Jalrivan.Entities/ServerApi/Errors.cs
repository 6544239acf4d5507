/*
 * String constants for server API error codes plus custom HTTP header names. Each error code's
 * value is its own identifier as a string, produced by nameof. The header classes hold the names
 * for a request id, a client id and an error code.
 */
namespace Jalrivan.Entities.ServerApi;

public static class ErrorCodes
{
    /// <summary>
    /// Because nameof yields the member name, Internal holds "Internal" and NotFound holds
    /// "NotFound"; renaming a constant therefore also changes the string value it carries.
    /// </summary>
    public const string Internal = nameof(Internal);    
    public const string InvalidClientSecret = nameof(InvalidClientSecret);
    public const string FailedToCreateAccount = nameof(FailedToCreateAccount);
    public const string InvalidArguments = nameof(InvalidArguments);
    public const string Unauthorized = nameof(Unauthorized);
    public const string SubscriptionMaximumUsersReached = nameof(SubscriptionMaximumUsersReached);
    public const string PlanUnavailable = nameof(PlanUnavailable);
    public const string PlanHasInsufficientUserCount = nameof(PlanHasInsufficientUserCount);
    public const string SubscriptionAlreadyPresent = nameof(SubscriptionAlreadyPresent);
    public const string Forbidden = nameof(Forbidden);
    public const string OperationFailed = nameof(OperationFailed);
    public const string NotFound = nameof(NotFound);
    public const string NoContent = nameof(NoContent);
    public const string InvalidCoupon = nameof(InvalidCoupon);
    public const string BadRefreshToken = nameof(BadRefreshToken);
    public const string AlreadyExists = nameof(AlreadyExists);
    public const string EmailConfirmationRequired = nameof(EmailConfirmationRequired);
    public const string TeamMembershipApprovalRequired = nameof(TeamMembershipApprovalRequired);
    public const string TeamMembershipRequired = nameof(TeamMembershipRequired);
    public const string TrialAlreadyStarted = nameof(TrialAlreadyStarted);
    public const string UserRequired = nameof(UserRequired);
    public const string InvalidVerificationCode = nameof(InvalidVerificationCode);
    public const string PublicEmailDomainsDisallowed = nameof(PublicEmailDomainsDisallowed);
    public const string Deprecated = nameof(Deprecated);
    public const string UnrecognizedWebhookContent = nameof(UnrecognizedWebhookContent);
}

/// <summary>
/// Header names use the customary X- prefix for non-standard HTTP headers, one constant per header.
/// </summary>
public static class RequestHeaders
{
    public const string XRequestId = "X-Request-Id";
    public const string XClientId = "X-Client-Id";
}

/// <summary>
/// Kept apart from request headers, so the name sent back in responses has its own class.
/// </summary>
public static class ResponseHeaders
{
    public const string XErrorCode = "X-Error-Code";
}
