using System.Collections.Generic;

namespace Jalrivan.Protocol.V1.Requests
{
	/// <summary>
	/// Body of the dynamic protocol's POST: the spaces and build definitions whose state is wanted.
	/// </summary>
	public class ServerStateRequest
	{
		public string Id { get; set; }

		public List<SpaceStateRequest> Spaces { get; set; }
	}
}
