using System.Collections.Generic;

namespace Jalrivan.Protocol.V1.Requests
{
	public class SpaceStateRequest
	{
		public string Id { get; set; }

		public List<BuildDefinitionRequest> BuildDefinitions { get; set; }
	}
}
