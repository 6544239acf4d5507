using System;

namespace Web.Models.Build
{
    public class ResumeInvestigationRequest
    {
        public string EntityUri { get; set; }
        public Guid InvestigationId { get; set; }
    }
}
