/*
 * Represents a person by user name, and the display name falls back to the user name when none is
 * given. Equality, the operators and the hash code use only Id, so two contacts with the same user
 * name but different display names are equal. Equals also requires the exact same runtime type, so
 * an instance of a subclass never equals a base instance.
 */
using Web.Common;

namespace Web.Services.Appveyor
{
    public class AppVeyorContact : IUser
    {
        public AppVeyorContact(string userName, string userDisplayName)
        {
            Id = userName;
            DisplayName = userDisplayName ?? userName;
        }

        public string Id { get; }
        public string DisplayName { get; }

        protected bool Equals(AppVeyorContact other)
        {
            return string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != GetType())
                return false;
            return Equals((AppVeyorContact) obj);
        }

        public override int GetHashCode()
        {
            return (Id != null) ? (Id).GetHashCode() : 0;
        }

        public static bool operator ==(AppVeyorContact left, AppVeyorContact right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(AppVeyorContact left, AppVeyorContact right)
        {
            return !Equals(left, right);
        }
    }
}
