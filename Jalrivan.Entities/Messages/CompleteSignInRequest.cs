/*
 * Request carrying the verification code that completes sign-in, required by validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Messages
{
	public class CompleteSignInRequest
	{
		[Required]
		public string VerificationCode { get; set; }
	}
}
