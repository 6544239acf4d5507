/*
 * Per-connection statistics holding a connection instance Guid and its active client count.
 */
using System;

namespace Jalrivan.Entities.Messages
{
	public class ServerStatisticsResponse
	{
		public Guid ConnectionInstanceId { get; set; }
		public int ActiveClientCount { get; set; }
	}
}
