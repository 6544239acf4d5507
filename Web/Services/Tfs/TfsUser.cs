/*
 * An immutable user identity whose equality, hash code and == operator depend only on Id, so the
 * same user taken from different sources compares equal even when the names or email differ.
 */
using System;
using Web.Common;

namespace Web.Services.Tfs
{
    public class TfsUser : IUser
    {
        public TfsUser(string id, string uniqueName, string displayName, string email)
        {
            // Id must be non-null because equality and hashing rest on it; the display name, email
            // and unique name may be null.
            if (id == null) throw new ArgumentNullException(nameof(id));
            Id = id;
            DisplayName = displayName;
            Email = email;
            UniqueName = uniqueName;
        }

        public string Id { get; }

        public string DisplayName { get; }

        public string UniqueName { get; }

        public string Email { get; }

        protected bool Equals(TfsUser other)
        {
            // Id is compared as an ordinal, case-sensitive string, so "abc" and "ABC" are
            // different users.
            return string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type must match, so a subclass instance never equals a plain
            // TfsUser with the same Id.
            if (obj.GetType() != GetType()) return false;
            return Equals((TfsUser) obj);
        }

        public override int GetHashCode()
        {
            return Id?.GetHashCode() ?? 0;
        }

        public static bool operator ==(TfsUser left, TfsUser right)
        {
            // The static object.Equals handles nulls first: two nulls are equal, a single null is
            // not, and otherwise the override above runs.
            return Equals(left, right);
        }

        public static bool operator !=(TfsUser left, TfsUser right)
        {
            return !Equals(left, right);
        }

        public override string ToString()
        {
            return $@"Id: {Id}, DisplayName: {DisplayName}, Email: {Email}";
        }
    }
}
