/*
 * Request setting a comment on an investigation, where Comment carries no Required attribute,
 * unlike the identifiers.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages
{
	public class SetInvestigationCommentRequest
	{
		[Required]
		public string SpaceId { get; set; }

		[Required] public Guid InvestigationId { get; set; }
		public string Comment { get; set; }
	}
}
