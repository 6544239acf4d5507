/*
 * Extends an entity view model with what a dashboard needs to monitor it: type, icon, category,
 * unique name, severity, last change, acknowledgement and work-on flags, and immutable lists of
 * activities and comments.
 */
using System;
using System.Collections.Immutable;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Monitoring.V2;

namespace Web.ViewModels
{
    public interface IMonitorableEntityViewModel : IEntityViewModel
    {
        MonitorableEntityType Type { get; }
        DashboardIconType IconType { get; }
        bool HasUniqueName { get; }
        string Category { get; }
        string UniqueName { get; }
        DateTime LastChange { get; }
        bool IsWorkedOn { get; }
        bool IsWorkedOnByMe { get; }
        bool IsAcknowledged { get; }
        bool HasAcknowledgementForAnotherSeverity { get; }
        /// <summary>
        /// Read-only here, while IInvestigatable makes the same two flags settable.
        /// </summary>
        bool CanInvestigate{ get; }
        bool CanStopInvestigation { get; }
        ImmutableList<Activity> Activities { get; }
        ImmutableList<Comment> Comments { get; }
        Severity Severity { get; }
        bool NeedsAttention { get; }
    }
}
