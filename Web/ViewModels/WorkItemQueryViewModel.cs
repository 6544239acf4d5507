/*
 * Dashboard entry for a work-item query. It turns each work item in the query state into a child
 * view model under the space's work-item section, filters those children by the query mode, and
 * derives the query's severity, icon, acknowledgement, attention flag and last change from the
 * items that remain. Entity extensions for the query and for each item are looked up in the team
 * state by URI, defaulting to an empty set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Jalrivan.Entities;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Web.Models;
using Web.Services;
using Web.Services.ActionCenter;

namespace Web.ViewModels
{
    public sealed class WorkItemQueryViewModel : MonitorableEntityViewModelBase
    {
        public WorkItemQueryViewModel(WorkItemQueryUri uri, WorkItemQueryState state, WorkItemQueryMetadata metadata,
            WorkItemQueryMonitoringSettings settings,
            EntityStatesDictionary localEntityStates, bool hasUniqueName, ServerContext serverContext,
            bool hideMyWorkItemChanges, TeamState teamState, DashboardContext dashboardContext) : base(metadata.Id,
            metadata.Name,
            metadata.WebUrl, uri, teamState.EntityExtensions.GetValueOrDefault(uri, EntityExtensions.Empty),
            dashboardContext, localEntityStates)
        {
            Category = metadata.Category;
            Severity = settings.Severity;
            HasUniqueName = hasUniqueName;
            ServerContext = serverContext;
            // The category is appended only when the name alone is not unique and a category
            // exists; for example, name Bugs with category Web gives Bugs (Web).
            if (HasUniqueName || string.IsNullOrEmpty(Category))
            {
                UniqueName = Name;
            }
            else
            {
                UniqueName = Name + " (" + Category + ")";
            }

            // Items hang under the enclosing space's work-item section, not under the query, so an
            // item's URI does not depend on which query found it.
            var section = uri.GetAncestorOfType<SpaceUri>().AddWorkItemSection();
            var allWorkItems = new List<WorkItemViewModel>();

            foreach (var workItem in state.WorkItems)
            {
                var workItemUri = section.AddWorkItem(workItem.Id);
                var extensions = teamState.EntityExtensions.GetValueOrDefault(workItemUri, EntityExtensions.Empty);
                // Every item inherits the query's configured severity.
                var workItemViewModel = new WorkItemViewModel(section, workItem, settings.Severity, extensions, dashboardContext, localEntityStates);
                allWorkItems.Add(workItemViewModel);
            }

            List<WorkItemViewModel> workItemViewModels;

            // ShowWorkItems keeps every item. ShowChanges keeps only unacknowledged items and,
            // when hideMyWorkItemChanges is set, also drops items last changed by the current
            // user; if both the last changer and the current user are null their ids compare
            // equal, so such items are dropped too. Any other mode throws.
            if (settings.Mode == WorkItemQueryMode.ShowWorkItems)
            {
                workItemViewModels = allWorkItems;
            }
            else if (settings.Mode == WorkItemQueryMode.ShowChanges)
            {
                workItemViewModels = allWorkItems
                    .Where(i => !i.IsAcknowledged && !(hideMyWorkItemChanges && i.LastChangeBy?.Id == serverContext.CurrentUser?.Id))
                    .ToList();
            }
            else
            {
                throw new InvalidOperationException("Unexpected mode: " + settings.Mode);
            }

            WorkItems = ImmutableList.Create<WorkItemViewModel>().AddRange(workItemViewModels);

            // An empty list overrides the configured severity with Info and shows a green check;
            // otherwise the configured severity also chooses the icon.
            if (!WorkItems.Any())
            {
                Severity = Severity.Info;
                IconType = DashboardIconType.GreenCircleCheck;
            }
            else
            {
                Severity = settings.Severity;
                IconType = this.GetWorkItemQueryIcon(Severity);
            }

            // All is true on an empty list, so a query with no remaining items counts as
            // acknowledged, and with Info severity it never needs attention. LastChange falls back
            // to DateTime.MinValue when there are no items.
            IsAcknowledged = WorkItems.All(wi => wi.IsAcknowledged);
            NeedsAttention = Severity != Severity.Info && !IsAcknowledged;
            LastChange = WorkItems.Select(w => w.LastChange).DefaultIfEmpty(DateTime.MinValue).Max();
        }

        public override MonitorableEntityType Type => MonitorableEntityType.WorkItemQuery;
        public override DashboardIconType IconType { get; protected init; }
        public override bool HasUniqueName { get; }
        public override string Category { get; }
        public override string UniqueName { get; }
        public override DateTime LastChange { get; }
        public override Severity Severity { get; protected init; }
        public override bool NeedsAttention { get; }
        public override bool IsAcknowledged { get; }
        public new WorkItemQueryUri Uri => (WorkItemQueryUri)base.Uri;
        public ImmutableList<WorkItemViewModel> WorkItems { get; }
        public ServerContext ServerContext { get; }

        /// <summary>
        /// Yields the query first, then each remaining item with its descendants; items removed by
        /// the mode filter are not included.
        /// </summary>
        public override IEnumerable<EntityViewModelBase> GetEntityWithDescendants()
        {
            yield return this;

            foreach (var entity in WorkItems.SelectMany(se => se.GetEntityWithDescendants()))
            {
                yield return entity;
            }
        }

        /// <summary>
        /// Any severity outside the four listed values throws ArgumentOutOfRangeException.
        /// </summary>
        private DashboardIconType GetWorkItemQueryIcon(Severity severity)
        {
            return severity switch
            {
                Severity.Info => DashboardIconType.GreenInfo,
                Severity.Ok => DashboardIconType.BlueInfo,
                Severity.Warning => DashboardIconType.YellowWarning,
                Severity.Critical => DashboardIconType.RedWarning,
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}
