/*
 * Dashboard entry for one team member, built from the member's state and metadata. It is always
 * informational: Info severity, never needing attention, never worked on or acknowledged, with no
 * category and no icon.
 */
using System;
using Jalrivan.Entities;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Teams.State;
using Jalrivan.Entities.Uri.V1;
using Web.Models;
using Web.Services;
using Web.Services.ActionCenter;

namespace Web.ViewModels
{
    public sealed class TeamMemberViewModel : MonitorableEntityViewModelBase
    {
        /// <summary>
        /// The URI is the member's id added under the parent section, and the metadata name doubles
        /// as the unique name. LastChange is read from the primary client's date, so
        /// state.PrimaryClient must not be null.
        /// </summary>
        public TeamMemberViewModel(TeamMemberSectionUri parentUri, TeamMemberState state, TeamMemberMetadata metadata,
            EntityExtensions entityExtensions,
            DashboardContext dashboardContext, EntityStatesDictionary localEntityState) :
            base(state.Id, metadata.Name, metadata.WebUrl, parentUri.AddTeamMember(state.Id), entityExtensions,
                dashboardContext, localEntityState)
        {
            NeedsAttention = false;
            Severity = Severity.Info;
            HasUniqueName = true;
            Category = null;
            Type = MonitorableEntityType.TeamMember;
            UniqueName = metadata.Name;
            PrimaryClient = state.PrimaryClient;
            LastChange = state.PrimaryClient.Date;
            IsWorkedOn = false;
            IsAcknowledged = false;
        }

        public override Severity Severity { get; protected init; }
        public override bool NeedsAttention { get; }
        public override MonitorableEntityType Type { get; }

        public override DashboardIconType IconType { get; protected init; } = DashboardIconType.None;
        public override bool IsWorkedOn { get; }
        public override bool IsAcknowledged { get; }
        public override bool HasUniqueName { get; }
        public override string Category { get; }
        public override string UniqueName { get; }
        public override DateTime LastChange { get; }
        /// <summary>
        /// Relies on the base URI being the one built by AddTeamMember in the constructor.
        /// </summary>
        public new TeamMemberUri Uri => (TeamMemberUri)base.Uri;
        public ClientState PrimaryClient { get; }
    }
}
