/*
 * Holds a fixed Severity and needs-attention flag, both set by the constructor and exposed as
 * read-only properties.
 */
using Jalrivan.Entities;

namespace Web.Services
{
    public class DashboardCollectionStatus
    {
        public DashboardCollectionStatus(Severity severity, bool needsAttention)
        {
            Severity = severity;
            NeedsAttention = needsAttention;
        }

        public Severity Severity { get; }
        public bool NeedsAttention { get; }
    }
}
