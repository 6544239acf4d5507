using System;

namespace Jalrivan.Entities.Messages
{
	/// <summary>
	/// Statistics are nested in ClientStatistics rather than flat as in
	/// UpdateClientRegistrationMessageV1.
	/// </summary>
	public class UpdateClientRegistrationMessage
	{
		public Guid ClientId { get; set; }
		
		/// <summary>
		/// Device name for human consumption
		/// </summary>
		public string DeviceName { get; set; }
		
		/// <summary>
		/// Device ID. Must be unique to a device
		/// </summary>
		public string DeviceId { get; set; }
		
		public string ClientSecret { get; set; }
		public string AppVersion { get; set; }
		public string OsType { get; set; }
		public string OsVersion { get; set; }
		public bool IsUsingProxy { get; set; }
		/// <summary>
		/// No initializer, so Statistics may be null when not sent.
		/// </summary>
		public ClientStatistics Statistics { get; set; }
		public bool IsTest { get; set; }
	}
}
