using System.Collections.Generic;

namespace Jalrivan.Protocol.V1.Responses
{
	public class Space
	{
		public string Id { get; set; }

		public string Name { get; set; }

		public string WebUrl { get; set; }

		public List<BuildDefinition> BuildDefinitions { get; set; }
	}
}
