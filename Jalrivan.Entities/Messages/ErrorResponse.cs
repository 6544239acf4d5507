/*
 * Envelope wrapping a single ErrorDetails object under an Error property.
 */
namespace Jalrivan.Entities.Messages
{
	public class ErrorResponse
	{
		public ErrorDetails Error { get; set; }
	}
}
