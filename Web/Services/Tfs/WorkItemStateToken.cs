/*
 * Holds a pair of opaque tokens, one for revisions and one for links, and compares them by value,
 * so two instances with the same strings are equal and hash alike.
 */
namespace Web.Services.Tfs
{
    public class WorkItemStateToken
    {
        public WorkItemStateToken(string revisionToken, string linksToken)
        {
            RevisionToken = revisionToken;
            LinksToken = linksToken;
        }

        public string RevisionToken { get; }
        public string LinksToken { get; }

        protected bool Equals(WorkItemStateToken other)
        {
            // Both strings are compared as ordinals, and a null token matches only another null.
            return string.Equals(RevisionToken, other.RevisionToken) && string.Equals(LinksToken, other.LinksToken);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((WorkItemStateToken) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // For example, token hashes 1 and 2 give 1*397 ^ 2 = 399, while swapped they give
                // 795, so the order of the tokens matters; unchecked lets the multiplication wrap
                // instead of throwing.
                return ((RevisionToken != null ? RevisionToken.GetHashCode() : 0) * 397) ^ (LinksToken != null ? LinksToken.GetHashCode() : 0);
            }
        }

        public static bool operator ==(WorkItemStateToken left, WorkItemStateToken right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(WorkItemStateToken left, WorkItemStateToken right)
        {
            return !Equals(left, right);
        }
    }
}
