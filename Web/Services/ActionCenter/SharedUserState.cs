/*
 * Mutable user state holding an optional date when focus mode began.
 */
namespace Web.Services.ActionCenter;

public class SharedUserState
{
    public DateTime? FocusModeSinceDate { get; set; }
}
