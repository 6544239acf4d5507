/*
 * Request naming the investigation to delete by its space id and investigation Guid.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages
{
	public class DeleteInvestigationRequest
	{
		[Required]
		public string SpaceId { get; set; }
		[Required] public Guid InvestigationId { get; set; }
	}
}
