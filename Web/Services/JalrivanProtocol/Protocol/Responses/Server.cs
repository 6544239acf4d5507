using System.Collections.Generic;

namespace Jalrivan.Protocol.V1.Responses
{
	/// <summary>
	/// The document at the server's URL: metadata and build state together.
	/// </summary>
	public class Server
	{
		/// <summary>
		/// The protocol URI, ending in /basic or /dynamic.
		/// </summary>
		public string Protocol { get; set; }

		public string Id { get; set; }

		public string Name { get; set; }

		public string WebUrl { get; set; }

		public string ServerVersion { get; set; }

		public bool CanDetectUsers { get; set; }

		public User CurrentUser { get; set; }

		public List<Space> Spaces { get; set; }
	}
}
