/*
 * Versioned server settings, set to version 2 on construction, that hold a connection part and a
 * monitoring part.
 */
using Jalrivan.Common;

namespace Jalrivan.Entities.Monitoring.V2
{
	public class ServerSettings : ISettingsBase
	{
		public ServerSettings()
		{
			Version = 2;
		}

		public ISettingsBase Clone()
		{
			// Connection is cloned through its own Clone and Monitoring through serialization, and
			// either one stays null if it was null.
			return new ServerSettings()
			{
				Version    = Version,
				Connection = (Connector.V1.IConnectionSettings)Connection?.Clone(),
				Monitoring = Monitoring == null
					? null
					: CloneUtils.DeepCloneUsingSerialization(Monitoring),
			};
		}

		public int Version { get; set; }
		public Connector.V1.IConnectionSettings Connection { get; set; }
		public ServerMonitoringSettings Monitoring { get; set; }
	}
}
