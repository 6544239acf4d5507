/*
 * Holds display data for one configured server connection, storing its instance id as text.
 */
using System;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;

namespace Web.ViewModels
{
	public class ServerConfigViewModel
	{
		public ServerConfigViewModel(ConnectionSettingType serverType, Guid instanceId, ServerStatus serverStatus, string statusMessage, string name)
		{
			// An empty Guid is rejected with an exception.
			if (instanceId == Guid.Empty)
				throw new ArgumentNullException(nameof(instanceId));

			ServerType = serverType;
			Name = name;
			// The "n" format writes 32 hex digits with no hyphens.
			InstanceId = instanceId.ToString("n");
			StatusMessage = statusMessage;
			ServerStatus = serverStatus;
		}


		public ConnectionSettingType ServerType { get; }
        public string InstanceId { get; }

		public ServerStatus ServerStatus { get; }

      public string Name { get; }
		public string StatusMessage { get; }
	}
}
