/*
 * Response carrying the Guid id of the created investigation.
 */
using System;

namespace Jalrivan.Entities.Messages
{
	public class CreateInvestigationResponse
	{
		public Guid Id { get; set; }
	}
}
