/*
 * Wraps one environment of a release, keeping its status and pending approvers and deriving status
 * and notification texts. The URI is built from the parent release URI plus the environment id.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Jalrivan.Entities;
using Jalrivan.Entities.Uri.V1;
using Web.Models;

namespace Web.ViewModels
{
	public class ReleaseEnvironmentViewModel : EntityViewModelBase
	{
		public ReleaseEnvironmentViewModel(ReleaseUri parentUri,
											string id,
											ReleaseEnvironmentState state,
											User currentUser)
			: base(id, state.Name, webUrl: null, parentUri.AddEnvironment(id))
		{
			Status = state.Status;
			PendingApprovals = state.PendingApprovals;
			// Both texts default to the environment name, which the statuses with an empty case
			// below keep unchanged.
			NotificationMessage = Name;
			StatusMessage = Name;

			switch (Status)
			{
				case ReleaseStatus.None:
				{
					StatusMessage = "Unknown status";
					NotificationMessage = "";
					break;
				}
				case ReleaseStatus.NotStarted:
				{
					StatusMessage = "Not started";
					NotificationMessage = "";
					break;
				}
				case ReleaseStatus.PendingApproval:
				{
					// Matches approvers to the current user by Id; a null approver list counts as
					// not waiting on this user.
					if (PendingApprovals?.Any(u => u?.Id == currentUser?.Id) == true)
					{
                       NotificationMessage = Name + " - Your approval needed";
                       PendingCurrentUserApproval = true;
					}
					else
					{
						NotificationMessage = Name + " - Waiting for approval";
					}
					break;
				}
				case ReleaseStatus.InProgress:
				case ReleaseStatus.Succeeded:
				case ReleaseStatus.PartiallySucceeded:
				case ReleaseStatus.Failed:
				case ReleaseStatus.Canceled:
				case ReleaseStatus.Rejected:
				case ReleaseStatus.Queued:
				case ReleaseStatus.Scheduled:
					break;
				// Any status not listed above throws instead of getting a text.
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		public ImmutableList<User> PendingApprovals { get; }
      public ReleaseEnvironmentUri Uri => (ReleaseEnvironmentUri)base.Uri;

		public ReleaseStatus Status { get; }

		public bool PendingCurrentUserApproval { get; }
		public string NotificationMessage { get; }
		public string StatusMessage { get; }
	}
}
