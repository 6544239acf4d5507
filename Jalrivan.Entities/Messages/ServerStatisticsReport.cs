namespace Jalrivan.Entities.Messages
{
	/// <summary>
	/// What a client reports of one of its modules.
	/// </summary>
	public class ServerStatisticsReport
	{
		public string ServerType { get; set; }
		public int MonitoredEntityCount { get; set; }
	}
}
