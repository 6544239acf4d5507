/*
 * Builds the dashboard view of a release definition, wrapping each release in a ReleaseViewModel,
 * which in turn wraps its environments. The last release in the state's list is treated as
 * current, and its active environment supplies the severity, icon, status text and last-change
 * time. GetWebUrl runs before the constructor body because the base constructor needs the link.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Web.Models;
using Web.Services;
using Web.Services.ActionCenter;

namespace Web.ViewModels
{

	public sealed class ReleaseDefinitionViewModel : MonitorableEntityViewModelBase
	{
		public ReleaseDefinitionViewModel(
			ReleaseDefinitionUri uri,
			ReleaseDefinitionState state,
			ReleaseDefinitionMetadata metadata,
			EntityExtensions entityExtensions,
			bool hasUniqueName,
			ServerContext serverContext,
			
			EntityStatesDictionary localEntityStates,
			DashboardContext dashboardContext) : base(metadata.Id, metadata.Name, GetWebUrl(state, metadata), uri, entityExtensions, dashboardContext, localEntityStates)


		{
			Category = metadata.Category;
			HasUniqueName = hasUniqueName;
			// A category suffix tells apart names shared by several definitions; for example, Name
			// "Deploy" with Category "Web" and no unique name gives "Deploy (Web)", while an empty
			// category leaves just "Deploy".
			if (HasUniqueName || string.IsNullOrEmpty(Category))
			{
				UniqueName = Name;
			}
			else
			{
				UniqueName = Name + " (" + Category + ")";
			}

			Releases = ImmutableList<ReleaseViewModel>.Empty;
			// Uri is already usable here because the base constructor has stored it; each release
			// receives the current user so its environments can flag approvals waiting on that
			// user.
			Releases = Releases.AddRange(state.Releases.Select(r => new ReleaseViewModel(Uri, r.Id, r, serverContext.CurrentUser)));

			// List order decides which release drives the tile; with no releases this is null.
			LastRelease = Releases.LastOrDefault();

			if (LastRelease != null)
			{
				(Severity severity, DashboardIconType iconType) = GetSeverityAndIconType(LastRelease);
				Severity = severity;
				IconType = iconType;
			}
			else
			{
				// Without releases the tile stays Ok with a question-mark icon, so NeedsAttention
				// below comes out false.
				Severity = Severity.Ok;
				IconType = DashboardIconType.GreySquareQuestion;
			}

			if (LastRelease == null)
			{
				StatusMessage = "No recent releases";
				NotificationMessage = "";
			}
			else
			{
				// At Warning or worse, in-progress work-on activity text replaces the
				// environment's status; otherwise the environment status is shown and marked for
				// the last-change prefix.
				if (Severity >= Severity.Warning && EntityExtensions.GetActivitiesInProgress(ActivityType.WorkOn).Any())
				{
					StatusMessage = GetActivitiesMessage(EntityExtensions);
				}
				else
				{
					StatusMessage = LastRelease.ActiveEnvironment.StatusMessage;
					PrependLastChangeToStatusMessage = true;
				}

				NotificationMessage = LastRelease.ActiveEnvironment.NotificationMessage;
			}

			// A non-Ok severity needs attention only while it is neither acknowledged nor worked
			// on.
			NeedsAttention = Severity != Severity.Ok && !IsAcknowledged && !IsWorkedOn;

			LastChange = LastRelease?.LastChangeDate ?? DateTime.MinValue;
		}


		/// <summary>
		/// A null LastRelease compares null to false, which gives false.
		/// </summary>
		public override bool HasTransitiveSeverity => LastRelease?.IsInFinalState == false;
		public override MonitorableEntityType Type => MonitorableEntityType.ReleaseDefinition;

		public ReleaseDefinitionUri Uri => (ReleaseDefinitionUri)base.Uri;
		public override DashboardIconType IconType { get; protected init; }
		public override bool HasUniqueName { get; }
		public override string Category { get; }
		public override string UniqueName { get; }
		public override DateTime LastChange { get; }
		public override Severity Severity { get; protected init; }

		public override bool NeedsAttention { get; }
		public string NotificationMessage { get; }
		public ImmutableList<ReleaseViewModel> Releases { get; }
		public ReleaseViewModel LastRelease { get; }

		/// <summary>
		/// Lazily yields this definition first, then everything each release yields from its own
		/// GetEntityWithDescendants, depth first.
		/// </summary>
		public override IEnumerable<EntityViewModelBase> GetEntityWithDescendants()
		{
			yield return this;

			foreach (EntityViewModelBase entity in Releases.SelectMany(se => se.GetEntityWithDescendants()))
			{
				yield return entity;
			}
		}

		/// <summary>
		/// A release waiting on the current user's approval is Info, so it stands out from
		/// approvals owed by others, which stay Ok.
		/// </summary>
		private (Severity Severity, DashboardIconType IconType) GetSeverityAndIconType(ReleaseViewModel release)
		{
			Severity severity;
			DashboardIconType icontType;

			switch (release.Status)
			{
				case ReleaseStatus.InProgress:
				{
					severity = Severity.Ok;
					icontType = DashboardIconType.GreenPlay;
					break;
				}
				case ReleaseStatus.Succeeded:
				{
					severity = Severity.Ok;
					icontType = DashboardIconType.GreenSquareCheck;
					break;
				}
				case ReleaseStatus.PartiallySucceeded:
				{
					severity = Severity.Warning;
					icontType = DashboardIconType.YellowSquareCheck;
					break;
				}
				case ReleaseStatus.Rejected:
				{
					severity = Severity.Critical;
					icontType = DashboardIconType.RedHand;
					break;
				}
				case ReleaseStatus.Failed:
				{
					severity = Severity.Critical;
					icontType = DashboardIconType.RedCross;
					break;
				}
				case ReleaseStatus.Canceled:
				{
					severity = Severity.Critical;
					icontType = DashboardIconType.RedStop;
					break;
				}
				case ReleaseStatus.PendingApproval:
				{
					if (release.PendingCurrentUserApproval)
					{
						severity = Severity.Info;
						icontType = DashboardIconType.BlueSquarePerson;
					}
					else
					{
						severity = Severity.Ok;
						icontType = DashboardIconType.GreySquarePerson;
					}

					break;
				}
				case ReleaseStatus.Queued:
				{
					severity = Severity.Ok;
					icontType = DashboardIconType.GreenQueue;
					break;
				}
				case ReleaseStatus.Scheduled:
				{
					severity = Severity.Ok;
					icontType = DashboardIconType.GreyClock;
					break;
				}
				// NotStarted and any unlisted status share the None mapping.
				default:
				case ReleaseStatus.None:
				{
					severity = Severity.Ok;
					icontType = DashboardIconType.GreySquare;
					break;
				}
			}

			return (severity, icontType);
		}
		/// <summary>
		/// Uses the last release's link, matching LastRelease, and falls back to the definition's
		/// link when there are no releases or the link is empty.
		/// </summary>
		private static string GetWebUrl(ReleaseDefinitionState state, ReleaseDefinitionMetadata metadata)
		{
			var url = state?.Releases?.LastOrDefault()?.WebUrl;

			if (!string.IsNullOrEmpty(url))
			{
				return url;
			}

			return metadata.WebUrl;
		}

		public override string ToString()
		{
			return Name + " " + StatusMessage;
		}
	}
}
