using System;
using System.Collections.Generic;
using Jalrivan.Entities.Uri.V1;

namespace Web.Models.Build
{
    public class AcknowledgeEntitiesModel
    {
        public List<EntityUri> EntityUris { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }
}
