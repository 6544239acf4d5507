using System;

namespace Jalrivan.Entities
{
    /// <summary>
    /// A user account of the cloud service.
    /// </summary>
    public class JalrivanUser
    {
        public Guid Id { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// A user as a monitored server names it; two are equal when their Id and DisplayName are.
    /// </summary>
    public class User
    {
        public User(string id, string displayName)
        {
            Id = id;
            DisplayName = displayName;
        }

        public string Id { get; }
        public string DisplayName { get; }

        public override bool Equals(object obj) => obj is User other && other.Id == Id && other.DisplayName == DisplayName;

        public override int GetHashCode() => (Id, DisplayName).GetHashCode();

        public static bool operator ==(User left, User right) => Equals(left, right);

        public static bool operator !=(User left, User right) => !Equals(left, right);
    }
}
