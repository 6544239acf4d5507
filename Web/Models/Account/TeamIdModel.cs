using System;

namespace Web.Models.Account
{
    public class TeamIdModel
    {
        public Guid TeamId { get; set; }
    }
}
