using System;

namespace Jalrivan.Entities.Messages
{
	public class InvestigationDto
	{
		public Guid Id { get; set; }
		public DateTime Created { get; set; }
		public DateTime LastUpdate { get; set; }
		public string BuildDefinitionUri { get; set; }
		public DateTime? ExpiresAt { get; set; }
		public User InvestigatedBy { get; set; }
		public string Comment { get; set; }
		public bool IsActive { get; set; }
	}
}
