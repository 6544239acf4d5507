/*
 * Response carrying a single verification code string.
 */
namespace Jalrivan.Entities.Messages
{
	public class VerificationCodeResponse
	{
		public string VerificationCode { get; set; }
	}
}
