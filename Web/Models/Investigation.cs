/*
 * Data model for an investigation of an entity: a Guid id, the entity's URI, the investigating
 * user, timestamps, an optional expiry, an active flag and a comment.
 */
using System;
using Jalrivan.Entities;
using Jalrivan.Entities.Uri.V1;

namespace Web.Models
{
    public class Investigation
    {
        public Guid Id { get; set; }
        public EntityUri EntityUri { get; set; }
        public User InvestigatedBy { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public bool IsActive { get; set; }
        public string Comment { get; set; }
    }
}
