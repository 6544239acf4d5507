/*
 * Builds the dashboard view from the server view models, user state and subscription. It keeps the
 * servers, works out the overall severity and attention flag, picks the status icon, and gathers
 * the non-Ok entities into the active alerts. Severity is computed twice: an unfocused value, and
 * a shown value that focus mode can force to Ok.
 */
using Web.Services.ActionCenter;
using Jalrivan.Entities.Common.V1;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Web.Services;
using Web.Services.Spaces;

namespace Web.ViewModels
{
    public class DashboardViewModel
    {
        public DashboardViewModel(
            IEnumerable<ServerViewModel> servers,
            Jalrivan.Entities.SubscriptionInfo subscriptionInfo,
            SettingsViewModel settings,
            EntitySortOptions entitySortOptions,
            SharedUserState currentUserState,
            string jalrivanUserEmail,
            FeatureLimitsViewModel featureLimits)
        {
            if (servers == null)
            {
                throw new ArgumentNullException(nameof(servers));
            }

            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            SubscriptionInfo = subscriptionInfo;
            Settings = settings;
            JalrivanUserEmail = jalrivanUserEmail;
            FeatureLimits = featureLimits;

            // Servers must be set before HasFocusBreaker and SetSeverity, which both read it.
            Servers = servers.ToImmutableList();
            HasFocusBreaker = Servers.Where(s => s.State != null).Any(s => s.State.HasFocusBreaker);
            // Focus mode counts as on whenever a focus start date is present.
            InFocusMode = currentUserState.FocusModeSinceDate.HasValue;
            // SetSeverity reads Servers, SubscriptionInfo, InFocusMode and HasFocusBreaker, so it
            // must run after they are assigned.
            SetSeverity();
            // The icon follows the focus-adjusted severity, so focus mode without a breaker shows
            // the green check.
            IconType = GetDashboardStatusIcon(Severity);

            // Servers with no state or entity list are skipped, and only entities whose severity
            // is not Ok become alerts.
            var entityList = Servers
                    .Where(s => s.State != null)
                    .Where(s => s.State.Entities != null)
                    .SelectMany(s => s.State.Entities)
                    .Where(e => e.Severity != Jalrivan.Entities.Severity.Ok);

            ActiveAlerts = new ActiveAlertsViewModel(entityList, entitySortOptions);
        }

        public Jalrivan.Entities.SubscriptionInfo SubscriptionInfo { get; }
        public SettingsViewModel Settings { get; }
        public bool HasFocusBreaker { get; }
        public string JalrivanUserEmail { get; }
        public FeatureLimitsViewModel FeatureLimits { get; }

        public bool InFocusMode { get; }

        public Jalrivan.Entities.Severity Severity { get; private set; }
        
        public Jalrivan.Entities.Severity UnfocusedSeverity { get; private set; }

        public bool NeedsAttention { get; private set; }

        public bool UnfocusedNeedsAttention { get; private set; }

        public DashboardIconType IconType { get; }

        public ImmutableList<ServerViewModel> Servers { get; }

        public ActiveAlertsViewModel ActiveAlerts { get; }

        /// <summary>
        /// Any severity outside the four listed values throws.
        /// </summary>
        private DashboardIconType GetDashboardStatusIcon(Jalrivan.Entities.Severity severity)
        {
            switch (severity)
            {
                case Jalrivan.Entities.Severity.Ok:
                    return DashboardIconType.GreenSquareCheck;
                case Jalrivan.Entities.Severity.Info:
                    return DashboardIconType.BlueInfo;
                case Jalrivan.Entities.Severity.Warning:
                    return DashboardIconType.YellowWarning;
                case Jalrivan.Entities.Severity.Critical:
                    return DashboardIconType.RedWarning;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Sets Severity and NeedsAttention by priority: states needing attention first, then other
        /// states, then Ok. It then applies overrides for unconfigured or offline servers, trial
        /// lockout and focus mode, in that order.
        /// </summary>
        private void SetSeverity()
        {
            // Set the severity based on the server state we see.
            var serverStatesNeedingAttention = Servers
                .Select(s => s.State)
                .Where(s => s != null && s.NeedsAttention)
                .OrderByDescending(s => s.Severity);

            // Set the severity based on the server state we see but ignore the ones that need
            // attention
            var serverStatesNotNeedingAttention = Servers
                .Select(s => s.State)
                .Where(s => s != null && !s.NeedsAttention)
                .OrderByDescending(s => s.Severity);

            // If one state needs attention at Warning and another does not but has a higher
            // Severity value, Warning still wins because the attention state is checked first.
            var serverState = serverStatesNeedingAttention.FirstOrDefault();
            var notAttentionServerState = serverStatesNotNeedingAttention.FirstOrDefault();

            if (serverState != null)
            {
                Severity = serverState.Severity;
                NeedsAttention = true;
            }
            else if (notAttentionServerState != null)
            {
                Severity = notAttentionServerState.Severity;
                NeedsAttention = false;
            }
            else
            {
                // Reached when no server has a state at all.
                Severity = Jalrivan.Entities.Severity.Ok;
                NeedsAttention = false;
            }

            // Only Ok or Info can be raised here, so a Critical result is never lowered to
            // Warning.
            if (Severity == Jalrivan.Entities.Severity.Ok || Severity == Jalrivan.Entities.Severity.Info)
            {
                if (Servers.Any(s => s.ServerStatus == ServerStatus.NeedConfiguration || s.ServerStatus == ServerStatus.Offline))
                {
                    // If we show that everything is OK but there are actully some servers in 
                    // configuration state they still need attention.
                    Severity = Jalrivan.Entities.Severity.Warning;
                    NeedsAttention = true;
                }
            }

            // The severity might be overridden with a warning because of trial issues.
            if (SubscriptionInfo?.TrialLockOut ?? false)
            {
                // A trial lockout raises the result to Warning even when it was Critical.
                Severity = Jalrivan.Entities.Severity.Warning;
                NeedsAttention = true;
            }

            // Saved before the focus check, so the unfocused values keep the real result.
            UnfocusedSeverity = Severity;
            UnfocusedNeedsAttention = NeedsAttention;

            // In focus mode the shown result is Ok unless a server state reports a focus breaker.
            if (InFocusMode && !HasFocusBreaker)
            {
                Severity = Jalrivan.Entities.Severity.Ok;
                NeedsAttention = false;
            }
        }
    }
}
