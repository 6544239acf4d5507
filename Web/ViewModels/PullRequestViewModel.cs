/*
 * Shows a pull request on the dashboard. It copies the request's state and derives the icon,
 * severity and whether it needs attention from the request's direction and the current user's
 * vote.
 */
using System;
using Jalrivan.Entities;
using Jalrivan.Entities.Monitoring.V2;
using Web.Models;
using Web.Services;
using Web.Services.ActionCenter;
using Jalrivan.Entities.Uri.V1;

namespace Web.ViewModels
{
    public sealed class PullRequestViewModel : MonitorableEntityViewModelBase
    {
        public PullRequestViewModel(
            PullRequestUri uri, 
            SpaceMetadata spaceMetadata, 
            PullRequestState state,
            EntityExtensions entityExtensions,
            DashboardContext dashboardContext,
            EntityStatesDictionary localEntityStates)
            : base(state.Id, state.Title, state.WebUrl, uri, entityExtensions, dashboardContext, localEntityStates)
        {
            Category = spaceMetadata.Name;
            UniqueName = state.Title;
            HasUniqueName = true;
            IsIncoming = state.IsIncoming;
            IsOutgoing = state.IsOutgoing;
            HasReviews = state.HasReviews;
            MyVote = state.MyVote;
            Created = state.Created;
            CreatedBy = state.CreatedBy;
            // LastChange is set to the creation time; no later update time is taken from the
            // state.
            LastChange = state.Created;

            // An incoming request the user approved, with or without suggestions, is Info, shown
            // green, and needs no attention. Otherwise it is Warning and shown blue. It needs
            // attention when it is incoming, or outgoing with reviews; an outgoing request without
            // reviews stays Warning but is not flagged.
            if (IsIncoming && (MyVote == PullRequestVote.Approve || MyVote == PullRequestVote.ApproveWithSuggestions))
            {
                IconType = DashboardIconType.GreenPullRequest;
                Severity = Severity.Info;
                NeedsAttention = false;
            }
            else
            {
                IconType = DashboardIconType.BluePullRequest;
                Severity = Severity.Warning;
                NeedsAttention = IsIncoming || (IsOutgoing && HasReviews);
            }

            // This runs after the base constructor, so it replaces any in-progress activity
            // message set there. The creator's name becomes the message, with
            // PrependLastChangeToStatusMessage turned on.
            StatusMessage = CreatedBy.DisplayName;
            PrependLastChangeToStatusMessage = true;
        }

        public override MonitorableEntityType Type => MonitorableEntityType.PullRequest;
        public override DashboardIconType IconType { get; protected init; }
        public override bool HasUniqueName { get; }
        public override string Category { get; }
        public override string UniqueName { get; }
        public override Severity Severity { get; protected init; }
        public override bool NeedsAttention { get; }
        public override DateTime LastChange { get; }
        public User CreatedBy { get; }
        public DateTime Created { get; }
        public bool IsIncoming { get; }
        public bool IsOutgoing { get; }
        public bool HasReviews { get; }
        public PullRequestVote MyVote { get; }
    }
}
