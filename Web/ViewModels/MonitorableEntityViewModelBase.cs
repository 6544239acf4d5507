/*
 * Base class for monitored dashboard entities. On top of identity it adds collaboration state:
 * activities and comments from the entity extensions, and acknowledgements found by URI in the
 * local entity-state dictionary. Derived types supply severity, icon, category and timing. The
 * flags here compare those values with the current user from the dashboard context and with the
 * stored acknowledgement. When any activity is in progress, the constructor sets the status
 * message to a sentence saying who is doing what.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Web.Services;
using Web.Services.ActionCenter;

namespace Web.ViewModels
{
    public abstract class MonitorableEntityViewModelBase : EntityViewModelBase, IMonitorableEntityViewModel
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="MonitorableEntityViewModelBase" /> class.
        /// </summary>
        protected MonitorableEntityViewModelBase(string id, string name, string webUrl, EntityUri uri, EntityExtensions entityExtensions,
            DashboardContext dashboardContext, EntityStatesDictionary localEntityStates) : base(id, name, webUrl, uri)
        {
            EntityExtensions = entityExtensions;
            DashboardContext = dashboardContext;
            LocalEntityStates = localEntityStates;

            // The message builder runs only when an in-progress activity exists.
            // GetActivitiesMessage needs this because it calls First on that set.
            if (entityExtensions.Activities.Any(a => a.InProgress))
            {
                StatusMessage = GetActivitiesMessage(entityExtensions);
                PrependLastChangeToStatusMessage = false;
            }
        }

        protected EntityExtensions EntityExtensions { get; }

        protected internal DashboardContext DashboardContext { get; }
        protected EntityStatesDictionary LocalEntityStates { get; }

        /// <inheritdoc />
        public virtual bool IsWorkedOn => Activities.Any(i => i.InProgress);

        /// <inheritdoc />
        public bool IsWorkedOnByMe => Activities.Any(i => i.InProgress && i.User == DashboardContext.JalrivanUser);

        /// <inheritdoc />
        public virtual bool IsAcknowledged
        {
            get
            {
                // The acknowledgement counts when it was made at the current severity. An entity
                // with transitive severity counts as acknowledged by any acknowledgement. && binds
                // tighter than ||, so the second clause is evaluated as a pair.
                var acknowledgedSeverity = GetAcknowledgedSeverity(Uri, LocalEntityStates);
                return acknowledgedSeverity == Severity ||
                       HasTransitiveSeverity && acknowledgedSeverity != null;
            }
        }

        /// <inheritdoc />
        public bool HasAcknowledgementForAnotherSeverity
        {
            get
            {
                // True, for example, when the entity was acknowledged at Warning but is now
                // Critical. Entities with transitive severity never report this.
                var acknowledgedSeverity = GetAcknowledgedSeverity(Uri, LocalEntityStates);
                return acknowledgedSeverity is not null && acknowledgedSeverity != Severity &&
                       !HasTransitiveSeverity;
            }
        }

        /// <inheritdoc />
        public virtual bool CanInvestigate => Severity >= Severity.Critical && !CanStopInvestigation;

        /// <inheritdoc />
        public virtual bool CanStopInvestigation
        {
            get
            {
                // Stopping is never offered when there is no current user or the user has no ID.
                var currentJalriVanUserId = DashboardContext.JalrivanUser?.Id;
                return currentJalriVanUserId.HasValue &&
                       Activities.Any(i => i.Type == ActivityType.Investigate &&
                                           i.User.Id == currentJalriVanUserId &&
                                           i.InProgress);
            }
        }

        /// <inheritdoc />
        public virtual bool IsInvestigatedByMe => Activities.Any(i =>
            i.InProgress && i.Type == ActivityType.Investigate && i.User.Id == DashboardContext.JalrivanUser?.Id);

        /// <summary>
        /// Activities and Comments are read from the entity extensions on every access.
        /// </summary>
        public ImmutableList<Activity> Activities => EntityExtensions.Activities;

        public ImmutableList<Comment> Comments => EntityExtensions.Comments;

        /// <inheritdoc />
        public virtual bool HasTransitiveSeverity => false;


        public abstract Severity Severity { get; protected init; }
        public string StatusMessage { get; protected set; }
        public bool PrependLastChangeToStatusMessage { get; protected set; }

        public abstract bool NeedsAttention { get; }

        /// <inheritdoc />
        public abstract MonitorableEntityType Type { get; }

        public abstract DashboardIconType IconType { get; protected init; }
        public abstract bool HasUniqueName { get; }
        public abstract string Category { get; }
        public abstract string UniqueName { get; }
        public abstract DateTime LastChange { get; }

        /// <summary>
        /// Null when the URI has no local state or that state has no acknowledgement.
        /// </summary>
        private static Severity? GetAcknowledgedSeverity(EntityUri uri, EntityStatesDictionary entityStates)
        {
            var localState = entityStates.GetOrDefault(uri);
            return localState?.Acknowledgement?.Severity;
        }

        protected static string GetActivitiesMessage(EntityExtensions entityExtensions)
        {
            string message = "";
            var activitiesInProgress = entityExtensions.Activities.Where(a => a.InProgress).ToArray();
            // The most recently started in-progress activity supplies both the name and the verb.
            var lastActivity = activitiesInProgress.OrderByDescending(i => i.Started).First();
            message += lastActivity.User.DisplayName;
            var allActivitiesFromTheSameUser = activitiesInProgress.All(i => i.User.Id == lastActivity.User.Id);
            // " & others are " is used only when more than one activity is in progress and at
            // least two users are involved. Several activities by one user still give " is ", as
            // in the user's display name followed by " is investigating".
            if (activitiesInProgress.Length > 1 && !allActivitiesFromTheSameUser) {message += " & others are ";} else {message += " is ";}

            message += GetActivityInProgressText(lastActivity.Type);

            return message;
        }

        /// <summary>
        /// Returns the verb phrase for the four known activity types and throws for any other
        /// value.
        /// </summary>
        public static string GetActivityInProgressText(ActivityType activityType)
        {
            switch (activityType)
            {
                case ActivityType.Unknown:
                    return "doing unknown activity";
                case ActivityType.WorkOn:
                    return "working on this";
                case ActivityType.Investigate:
                    return "investigating";
                case ActivityType.Review:
                    return "reviewing";
                default:
                    throw new ArgumentOutOfRangeException(nameof(activityType), activityType, null);
            }
        }
    }
}
