/*
 * Client statistics message holding polling and aggregation periods, notification count deltas,
 * per-server reports, and a status severity with an attention flag.
 */
using System;
using System.Collections.Generic;

namespace Jalrivan.Entities.Messages
{
	public class ClientStatistics
	{
		public TimeSpan PollingPeriod { get; set; }
		public int TotalNotificationsDelta { get; set; }
		public int ShownNotificationsDelta { get; set; }
		public int TrackableNotificationsDelta { get; set; }
		public TimeSpan NotificationAggregationPeriod { get; set; }
		/// <summary>
		/// Starts as an empty list, so reports can be added without a null check.
		/// </summary>
		public List<ServerStatisticsReport> Servers { get; set; } = new();
		public string StatusSeverity { get; set; }
		public bool StatusNeedsAttention { get; set; }
	}
}
