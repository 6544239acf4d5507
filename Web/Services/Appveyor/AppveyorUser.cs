/*
 * Represents an AppVeyor user and stores the numeric id as its decimal string, so 42 becomes "42".
 * Equality, the == and != operators and the hash code depend only on Id, so differences in Email
 * or DisplayName are ignored. Email can still be set after construction without changing equality.
 * ToString writes all three fields, and Equals requires the exact same runtime type.
 */
using Web.Common;

namespace Web.Services.Appveyor
{
    public class AppveyorUser : IUser
    {
        public AppveyorUser(int id, string fullName, string email)
        {
            Id = id.ToString();
            DisplayName = fullName;
            Email = email;
        }

        public string Id { get; }
        public string Email { get; set; }
        public string DisplayName { get; }

        protected bool Equals(AppveyorUser other)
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
            return Equals((AppveyorUser) obj);
        }

        public override int GetHashCode()
        {
            return (Id != null) ? (Id).GetHashCode() : 0;
        }

        public override string ToString()
        {
            return $"Id: {Id}, Email: {Email}, DisplayName: {DisplayName}";
        }

        public static bool operator ==(AppveyorUser left, AppveyorUser right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(AppveyorUser left, AppveyorUser right)
        {
            return !Equals(left, right);
        }
    }
}
