using System.Collections.Generic;

namespace Jalrivan.Entities.Messages
{
	/// <summary>
	/// A shared space at a revision, with its investigations.
	/// </summary>
	public class SpaceDto
	{
		public string Id { get; set; }
		public long Revision { get; set; }
		public List<InvestigationDto> Investigations { get; set; }
	}

	public class SpaceStatesDto
	{
		public SpaceDto[] Spaces { get; set; }
	}
}
