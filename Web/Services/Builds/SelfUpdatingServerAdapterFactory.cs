/*
 * Maps a server type name and a logging instance id to a self-updating adapter, combining them
 * with the four dependencies this factory received when it was constructed.
 */
using Microsoft.AspNetCore.Authentication;
using Web.Services.PushMonitoring;

namespace Web.Services.Builds
{
	/// <summary>
	/// Every call creates a new ServerAdapterPoller, so callers own the returned instance. The
	/// shared dependencies are passed through to each poller.
	/// </summary>
	public class SelfUpdatingServerAdapterFactory : ISelfUpdatingServerAdapterFactory
	{
		private readonly IConfigurationManager configurationManager;
		private readonly IServerAdapterFactory serverAdapterFactory;
		private readonly ISpaceNotificationManager spaceNotificationManager;
		/// <summary>
		/// ISystemClock comes from the ASP.NET Core authentication namespace imported above.
		/// </summary>
		private readonly ISystemClock systemClock;

		public SelfUpdatingServerAdapterFactory(IConfigurationManager configurationManager,
			IServerAdapterFactory serverAdapterFactory,
			ISpaceNotificationManager spaceNotificationManager,
			ISystemClock systemClock)
		{
			this.configurationManager = configurationManager;
			this.serverAdapterFactory = serverAdapterFactory;
			this.spaceNotificationManager = spaceNotificationManager;
			this.systemClock = systemClock;
		}

		public ISelfUpdatingServerAdapter CreateAdapter(string type, string loggingInstanceId)
		{
			// Both type and loggingInstanceId are strings, so swapping their positions would still
			// compile; keep type first and loggingInstanceId fourth.
			return new ServerAdapterPoller(type, configurationManager, serverAdapterFactory, loggingInstanceId, spaceNotificationManager, systemClock);
		}
	}
}
