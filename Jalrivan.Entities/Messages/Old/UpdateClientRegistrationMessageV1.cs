/*
 * Older client registration update that carries client, app and OS details, a proxy flag,
 * per-server reports and notification statistics as flat properties.
 */
using System;
using System.Collections.Generic;

namespace Jalrivan.Entities.Messages.Old
{
	public class UpdateClientRegistrationMessageV1
	{
		public Guid ClientId { get; set; }
		public string AppVersion { get; set; }
		public string OsType { get; set; }
		public string OsVersion { get; set; }
		public bool IsUsingProxy { get; set; }
		public List<ServerStatisticsReport> Servers { get; set; } = new();
		public TimeSpan PollingPeriod { get; set; }
		public int TotalNotificationsDelta { get; set; }
		public int ShownNotificationsDelta { get; set; }
		public int TrackableNotificationsDelta { get; set; }
		public TimeSpan NotificationAggregationPeriod { get; set; }
		/// <summary>
		/// Write-only alias that assigns straight to Servers, so input bound to BuildModules ends
		/// up in Servers.
		/// </summary>
		[Obsolete]public List<ServerStatisticsReport> BuildModules { set => Servers = value; }
	}
}
