using System.Collections.Generic;
using Jalrivan.Entities.Uri.V1;

namespace Web.Models.Build
{
    public class UnAcknowledgeEntitiesModel
    {
        public List<EntityUri> EntityUris { get; set; }
    }
}
