/*
 * Request carrying the invitation code needed for account creation, marked as required.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages
{
	public class CreateAccountFromInvitationRequest
	{
		[Required]
		public string InvitationCode { get; set; }
	}
}
