/*
 * Request naming the investigation to resume by its space id and investigation Guid.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages
{
	public class ResumeInvestigationRequest
	{
		[Required]
		public string SpaceId { get; set; }
		[Required] public Guid InvestigationId { get; set; }
	}
}
