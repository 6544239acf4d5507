using System;

namespace Jalrivan.Entities.Messages
{
	/// <summary>
	/// Asks for the spaces whose revision is newer than the one given, waiting up to MaxWaitTime.
	/// </summary>
	public class SpaceUpdatesRequest
	{
		public Guid ClientId { get; set; }
		public SpaceStateDescriptionDto[] Spaces { get; set; }
		public TimeSpan MaxWaitTime { get; set; }
	}

	public class SpaceStateDescriptionDto
	{
		public string Id { get; set; }
		public long Revision { get; set; }
	}
}
