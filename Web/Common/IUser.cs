/*
 * Exposes a user's identifier and display name, both read-only.
 */
namespace Web.Common
{
    public interface IUser
    {
        string Id { get; }
        string DisplayName { get; }
    }
}
