/*
 * Runs a background loop that, while a user is configured, walks every configured server's view
 * model and stops that user's in-progress Investigate activities on entities whose severity has
 * returned to Ok. DoStart launches the loop on the thread pool, and DoStop cancels the shared
 * token source that both the loop condition and the delay between passes observe. A failure while
 * reading or cleaning up one server is logged at trace level and skipped, so the other servers in
 * the same pass are still processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Uri.V1;
using NLog;
using Web.Services.ActionCenter;
using Web.ViewModels;

namespace Web.Services.Builds
{
	public class InvestigationCompleterService : ServiceBase, IInvestigationCompleterService
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		private readonly IServerCollectionManager serverCollectionManager;
		private readonly ICollaborationManager collaborationManager;
		private readonly IConfigurationManager configurationManager;

		/// <summary>
		/// Shared by DoStop and the loop; cancelling during Task.Delay ends the wait with a
		/// cancellation exception, which leaves the loop.
		/// </summary>
		private readonly CancellationTokenSource cts = new CancellationTokenSource();

		public TimeSpan PollingPeriod { get; set; } = TimeSpan.FromMinutes(1);

		public InvestigationCompleterService(
			IServerCollectionManager serverCollectionManager,
			ICollaborationManager collaborationManager,
			IConfigurationManager configurationManager)
		{
			this.serverCollectionManager = serverCollectionManager;
			this.collaborationManager = collaborationManager;
			this.configurationManager = configurationManager;
		}

		/// <summary>
		/// Lazy iterator: yields nothing unless the entity's severity is Ok, then only activities
		/// that are in progress, of type Investigate and owned by the given user's Id.
		/// </summary>
		public static IEnumerable<Activity> GetActivitiesToStop(MonitorableEntityViewModelBase entityModel,
			JalrivanUser currentUser)
		{
			if (entityModel.Severity == Severity.Ok)
			{
				var inProgress = entityModel.Activities.Where(a
					=> a.InProgress && a.Type == ActivityType.Investigate && a.User.Id == currentUser.Id);
				foreach (var activity in inProgress)
				{
					yield return activity;
				}
			}
		}

		protected override void DoStart()
		{
			Task.Run(InvestigationCompleterTaskHandler);
		}

		protected override void DoStop()
		{
			cts.Cancel();
		}

		private async Task InvestigationCompleterTaskHandler()
		{
			// Checked once per pass, so a cancel that arrives mid-pass lets that pass finish
			// first.
			while (!cts.Token.IsCancellationRequested)
			{
				// Read again on every pass, so a user configured later is picked up; with no user
				// the pass only waits.
				var currentUser = configurationManager.JalrivanUser;
				if (currentUser != null)
				{
					foreach (var server in await serverCollectionManager.GetConfiguredServers())
					{
						try
						{
							var serverViewModel = await server.GetServerViewModel();
							// Servers that have no state yet are skipped.
							if (serverViewModel.State == null)
								continue;
							foreach (var monitorableEntityViewModel in serverViewModel.State.Entities)
							{
								foreach (var activity in GetActivitiesToStop(monitorableEntityViewModel, currentUser))
								{
									Log.Debug("Cleaning up resolved investigation for {0}", monitorableEntityViewModel.Uri);
									await collaborationManager.StopActivity(activity.TargetUri, activity.Id);
								}
							}
						}
						catch (Exception e)
						{
							Log.Trace(e, "Cannot get view models");
							// ignore
						}
					}
				}
				// Waits the full period even after a pass that failed or had no user.
				await Task.Delay(PollingPeriod, cts.Token);
			}
		}
	}
}
