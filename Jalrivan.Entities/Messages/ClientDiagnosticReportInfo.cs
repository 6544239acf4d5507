/*
 * Message holding only the integer id of a diagnostic report.
 */
namespace Jalrivan.Entities.Messages
{
	public class ClientDiagnosticReportInfo
	{
		public int Id { get; set; }
	}
}
