/*
 * Older sign-in request with required email and password fields.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages.Old
{
	public class SignInRequestV2
	{
		[Required]
		public string Email { get; set; }
		[Required]
		public string Password { get; set; }
	}
}
