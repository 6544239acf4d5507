/*
 * Holds the settings of one build definition: an id, a name and whether it is tracked. Equality,
 * hashing and the operators compare only Id, so two entries with the same Id but a different Name
 * or IsTracked count as equal, and a null Id hashes to 0. Equals also requires the exact same
 * runtime type.
 */
namespace Web.Services.Builds.Settings
{
    public class BuildDefinitionSettings : IBuildDefinitionSettings
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsTracked { get; set; }

        protected bool Equals(BuildDefinitionSettings other)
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
            return Equals((BuildDefinitionSettings) obj);
        }

        public override int GetHashCode()
        {
            return Id?.GetHashCode() ?? 0;
        }

        public static bool operator ==(BuildDefinitionSettings left, BuildDefinitionSettings right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(BuildDefinitionSettings left, BuildDefinitionSettings right)
        {
            return !Equals(left, right);
        }
    }
}
