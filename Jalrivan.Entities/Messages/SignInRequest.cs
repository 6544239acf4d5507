/*
 * Sign-in request with a required email, a sign-in type and a redirect URL.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages
{
	public class SignInRequest
	{
		[Required]
		public string Email { get; set; }
		public SignInType SignInType { get; set; }
		public string RedirectUrl { get; set; }
	}
}
