using System.Collections.Generic;

namespace Jalrivan.Protocol.V1.Responses
{
	public class BuildBranch
	{
		public string Id { get; set; }

		public List<Build> Builds { get; set; }
	}
}
