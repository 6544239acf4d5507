/*
 * Request creating an investigation within a space, with both fields marked as required.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages
{
	public class CreateInvestigationRequest
	{
		[Required]
		public string SpaceId { get; set; }
		[Required]
		public InvestigationDto Investigation { get; set; }
	}
}
