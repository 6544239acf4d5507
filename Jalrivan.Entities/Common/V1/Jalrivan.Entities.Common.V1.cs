/*
 * Shared small types: sort options, a string wrapper with value equality, a regex match and
 * transform pair, and two generic wrappers. One wrapper pairs content with a long revision, the
 * other with a string version tag. ProtectedString is the only type here with behaviour; the rest
 * hold properties.
 */
namespace Jalrivan.Entities.Common.V1
{
   
    public class EntitySortOptions
    {
        /// <summary>
        /// Builds a new instance on each read, so a caller that edits the result never changes the
        /// default. SecondSort and ThirdSort keep the enum's zero value.
        /// </summary>
        public static EntitySortOptions Default => new() { FirstSort = EntitySortField.LastChange };

        public Jalrivan.Entities.Common.V1.EntitySortField FirstSort { get; set; }
        public Jalrivan.Entities.Common.V1.EntitySortField SecondSort { get; set; }
        public Jalrivan.Entities.Common.V1.EntitySortField ThirdSort { get; set; }
    }
   
    public class ProtectedString
    {
        private readonly string value;

        /// <summary>
        /// Rejecting null here means value is never null, so GetHashCode and Equals can use it
        /// without checks.
        /// </summary>
        public ProtectedString(string value)
        {
            if (value == null)
            {
                throw new System.ArgumentNullException(nameof(value));
            }

            this.value = value;
        }
   
        public string GetValue() => value;
        
        private bool Equals(ProtectedString other) => string.Equals(value, other.value);

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so an instance of a subclass never equals a base
            // instance, even with the same text.
            if (obj.GetType() != this.GetType()) return false;
            return this.Equals((ProtectedString) obj);
        }

        public override int GetHashCode() => value.GetHashCode();
        
        /// <summary>
        /// object.Equals checks nulls first: two null operands are equal, and one null operand is
        /// not. Otherwise it calls the override above, which compares the wrapped text ordinally.
        /// </summary>
        public static bool operator ==(ProtectedString left, ProtectedString right)
        {
            return System.Object.Equals(left, right);
        }

        public static bool operator !=(ProtectedString left, ProtectedString right)
        {
            return !System.Object.Equals(left, right);
        }
    }
   
    public class RegexTransform
    {
   
        public RegexTransform(string match, string transform)
        {
            Match = match;
            Transform = transform;
        }
   
        /// <summary>
        /// Leaves Match and Transform null until they are assigned.
        /// </summary>
        public RegexTransform()
        {
        }
   
        public string Match { get; set; }
        public string Transform { get; set; }
    }

    public class Revisioned<T>:IRevisioned<T>
    {
        public Revisioned(T content, long revision)
        {
            Content = content;
            Revision = revision;
        }
   
        public T Content { get; set; }
        public long Revision { get; set; }
    }

    public class VersionedContent<T>
    {
        public VersionedContent()
        {

        }

        public VersionedContent(T content, string versionTag)
        {
            Content = content;
            VersionTag = versionTag;
        }

        public T Content { get; set; }
        public string VersionTag { get; set; }
    }
}
