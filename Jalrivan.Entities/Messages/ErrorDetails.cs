/*
 * Error payload that pairs a code string with a message string.
 */
namespace Jalrivan.Entities.Messages
{
	public class ErrorDetails
	{
		public string Code { get; set; }
		public string Message { get; set; }
	}
}
