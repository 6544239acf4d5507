/*
 * Plain data holders: an acknowledgement tied to an entity revision with optional severity and
 * expiry, and a mute with a creation time and optional expiry.
 */
using System;
using Jalrivan.Entities;
using Jalrivan.Entities.Uri.V1;

namespace Web.Models
{
    public class Acknowledgement
    {
        public long EntityRevision { get; set; }
        public Severity? Severity { get; set; }
        public DateTime Created { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    public class Mute
    {
        public DateTime Created { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }
}
