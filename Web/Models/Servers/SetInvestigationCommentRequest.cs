/*
 * Holds an entity URI, investigation id and comment text for commenting on an investigation.
 */
using System;

namespace Web.Models.Servers
{
    public class SetInvestigationCommentRequest
    {
        public string EntityUri { get; set; }
        public Guid InvestigationId { get; set; }
        public string Comment { get; set; }
    }
}
