/*
 * Response listing per-server statistics plus an overall active client count.
 */
using System.Collections.Generic;

namespace Jalrivan.Entities.Messages
{
	public class ClientStatisticsReponse
	{
		public List<ServerStatisticsResponse> Servers { get; set; }
		public int ActiveClientCount { get; set; }
	}
}
