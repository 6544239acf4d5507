using System;
using System.Collections.Generic;

namespace Jalrivan.Protocol.V1.Responses
{
	public class Build
	{
		public string Id { get; set; }

		public ProtocolBuildStatus Status { get; set; }

		public DateTime? QueueTime { get; set; }

		public DateTime? StartTime { get; set; }

		public DateTime? FinishTime { get; set; }

		public User TriggeredByUser { get; set; }

		public string WebUrl { get; set; }

		public List<User> Contributors { get; set; }
	}
}
