/*
 * Wraps one release and its environments, then picks one environment as active; its status becomes
 * the release status. The parent ReleaseDefinitionViewModel reads ActiveEnvironment's texts and
 * this status to colour its tile.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Jalrivan.Entities;
using Jalrivan.Entities.Uri.V1;
using Web.Models;

namespace Web.ViewModels
{

	public class ReleaseViewModel : EntityViewModelBase
	{
		private const int DefaultEnvironmentPriority = 900;

		public ReleaseViewModel(
			ReleaseDefinitionUri parentUri,
			string id,
			ReleaseState state,
			User currentUser) : base(id, id, state.WebUrl, parentUri.AddRelease(id))
		{
			Environments = ImmutableList<ReleaseEnvironmentViewModel>.Empty;
			// Every environment gets this release's Uri as parent and the current user.
			Environments = Environments.AddRange(state.Environments.Select(e => new ReleaseEnvironmentViewModel(Uri, e.Id, e, currentUser)));

			// Lower keys are more urgent. For Succeeded (800), Failed (100) and InProgress (500),
			// the 100 group wins and Failed becomes active. First() requires at least one
			// environment. When every environment is None or NotStarted (key 900), the first one
			// is used; otherwise the last environment in the winning group is used.
			var grouped = Environments.GroupBy(GetEnvironmentPriorityOrder);
			IGrouping<int, ReleaseEnvironmentViewModel> topPriorityGroup = grouped.OrderBy(p => p.Key).First();

			if (topPriorityGroup.Key == DefaultEnvironmentPriority)
			{
				ActiveEnvironment = topPriorityGroup.First();
			}
			else
			{
				ActiveEnvironment = topPriorityGroup.Last();
			}

			Status = ActiveEnvironment.Status;
			CreatedByUser = state.CreatedByUser;
			LastChangeDate = state.LastChangeDate;
			CreationDate = state.CreationDate;
		}

		private int GetEnvironmentPriorityOrder(ReleaseEnvironmentViewModel env)
		{
			switch (env.Status)
			{
				case ReleaseStatus.Failed:
					return 100;
				case ReleaseStatus.Rejected:
					return 200;
				case ReleaseStatus.Canceled:
					return 250;
                 case ReleaseStatus.PartiallySucceeded:
					return 300;
				case ReleaseStatus.PendingApproval:
				{
					if (env.PendingCurrentUserApproval)
					{
						return 400;
					}

					return 410;
				}
				case ReleaseStatus.InProgress:
					return 500;
				case ReleaseStatus.Queued:
					return 600;
				case ReleaseStatus.Scheduled:
					return 700;
				case ReleaseStatus.Succeeded:
					return 800;
				case ReleaseStatus.None:
				case ReleaseStatus.NotStarted:
					return DefaultEnvironmentPriority;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
		public ReleaseUri Uri => (ReleaseUri)base.Uri;

		public ReleaseEnvironmentViewModel ActiveEnvironment { get; }
		public ImmutableList<ReleaseEnvironmentViewModel> Environments { get; }

		public User CreatedByUser { get; }
		public DateTime LastChangeDate { get; }
		public DateTime CreationDate { get; }

		public bool IsNotSuccessfull => Status is ReleaseStatus.Failed or ReleaseStatus.PartiallySucceeded or ReleaseStatus.Canceled or ReleaseStatus.Rejected;
		/// <summary>
		/// None and every failed or completed status count as final.
		/// </summary>
		public bool IsInFinalState => Status != ReleaseStatus.NotStarted && Status != ReleaseStatus.InProgress && Status != ReleaseStatus.PendingApproval
																			&& Status != ReleaseStatus.Queued && Status != ReleaseStatus.Scheduled;

		/// <summary>
		/// True if any environment is waiting on the current user's approval.
		/// </summary>
		public bool PendingCurrentUserApproval => Environments.Any(e => e.PendingCurrentUserApproval);

		public ReleaseStatus Status { get; }
	}
}
