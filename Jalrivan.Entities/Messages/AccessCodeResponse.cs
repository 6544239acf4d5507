/*
 * Response message carrying a single access code string.
 */
namespace Jalrivan.Entities.Messages
{
	public class AccessCodeResponse
	{
		public string AccessCode { get; set; }
	}
}
