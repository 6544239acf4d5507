/*
 * View model for a single work item, built from its state under a work-item section, with a
 * severity supplied by the caller. Acknowledgement is read live from the local entity states on
 * every access: IsAcknowledged counts an acknowledgement only if it was made at or after the
 * item's current revision, while WasAcknowledged reports any acknowledgement at all.
 */
using System;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Web.Models;
using Web.Services;
using Web.Services.ActionCenter;

namespace Web.ViewModels
{
    public sealed class WorkItemViewModel : MonitorableEntityViewModelBase, IRevisionableEntity
    {
        /// <summary>
        /// The URI is the parent section plus the item id; a missing last-change date becomes
        /// DateTime.MinValue, which sorts before any real date.
        /// </summary>
        public WorkItemViewModel(WorkItemSectionUri parentUri, WorkItemState state, Severity severity, EntityExtensions entityExtensions,
            DashboardContext dashboardContext, EntityStatesDictionary localEntityStates) : base(state.Id, state.Name, state.WebUrl,
            parentUri.AddWorkItem(state.Id), entityExtensions, dashboardContext, localEntityStates)
        {
            Severity = severity;
            NeedsAttention = false;
            Revision = state.Revision;
            WorkItemType = state.Type;
            LastChangeBy = state.LastChangeBy;
            LastChange = state.LastChangeDate.GetValueOrDefault(DateTime.MinValue);
        }

        public new WorkItemUri Uri => (WorkItemUri)base.Uri;
        public WorkItemType? WorkItemType { get; }
        public long Revision { get; }
        public override Severity Severity { get; protected init; }

        /// <summary>
        /// Example: acknowledged at revision 5 with the item now at revision 7 gives false, so a
        /// newer change shows as unacknowledged while WasAcknowledged still returns true.
        /// </summary>
        public override bool IsAcknowledged
        {
            get
            {
                var state = this.LocalEntityStates.GetOrDefault(Uri);
                if (state?.Acknowledgement != null && state.Acknowledgement.EntityRevision >= Revision)
                {
                    return true;
                }

                return false;
            }
        }

        public bool WasAcknowledged
        {
            get
            {
                var state = this.LocalEntityStates.GetOrDefault(Uri);
                if (state?.Acknowledgement != null)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Always false; the containing query decides whether attention is needed.
        /// </summary>
        public override bool NeedsAttention { get; }
        public override MonitorableEntityType Type => MonitorableEntityType.WorkItem;
        public override DashboardIconType IconType { get; protected init; } = DashboardIconType.None;
        public override bool HasUniqueName => true;
        public override string Category => null;
        public override string UniqueName => Name;
        public override DateTime LastChange { get; }
        public User LastChangeBy { get; }
    }
}
