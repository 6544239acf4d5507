using System.Collections.Generic;

namespace Jalrivan.Protocol.V1.Responses
{
	public class BuildDefinition
	{
		public string Id { get; set; }

		public string Name { get; set; }

		public string WebUrl { get; set; }

		public string Folder { get; set; }

		public List<BuildBranch> Branches { get; set; }
	}
}
