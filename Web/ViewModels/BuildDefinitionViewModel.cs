/*
 * Builds the dashboard entry for one build definition branch. It turns each BuildState of the
 * branch into a BuildViewModel with a status text and a notification text. Severity, icon, status
 * message, attention flag and last change then come from the last build in the list and the last
 * completed one. The constructor order matters: branch metadata is set before the builds are made,
 * because the branch display name goes into their notification text. Severity is set before the
 * icon, because the fallback icon depends on it. Id and web URL come from static helpers, since
 * they must be known before the base constructor runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.RegularExpressions;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Common.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Web.Models;
using Web.Services;
using Web.Services.ActionCenter;
using Web.Services.Builds;

namespace Web.ViewModels
{
    public sealed class BuildDefinitionViewModel : MonitorableEntityViewModelBase
    {
        public BuildDefinitionViewModel(BuildBranchUri uri, BuildBranchState branchState, BuildDefinitionMetadata metadata, EntityExtensions entityExtensions, bool hasUniqueName, ServerContext serverContext, BranchTrackingSettings branchTrackingSettings, EntityStatesDictionary localEntityStates, DashboardContext dashboardContext)
            : base(GetId(metadata, branchState), metadata.Name, GetWebUrl(branchState, metadata), uri, entityExtensions, dashboardContext, localEntityStates)
        {
            // This check runs only after the base constructor. GetId and GetWebUrl both accept a
            // null branchState.
            if (branchState == null) throw new ArgumentNullException("branchState");

            Category = metadata.Category;
            HasUniqueName = hasUniqueName;
            ServerContext = serverContext;

            // The category suffix is added only when the name alone is ambiguous, e.g. "Nightly"
            // in category "Core" becomes "Nightly (Core)".
            if (HasUniqueName || string.IsNullOrEmpty(Category))
            {
                UniqueName = Name;
            }
            else
            {
                UniqueName = Name + " (" + Category + ")";
            }

            // Must run before GetBuilds, which reads BranchDisplayName.
            SetBranchMetadata(branchState, branchTrackingSettings);

            Builds = GetBuilds(Uri, branchState, serverContext, entityExtensions, BranchDisplayName, dashboardContext);
            LastBuild = Builds.LastOrDefault();
            LastCompletedBuild = Builds.LastOrDefault(b => b.IsCompleted);
            
            // A rebuild in progress after a bad build caps severity at Warning. For example, if
            // the last completed build Failed (Critical) and the last build is Running, severity
            // is Warning and NeedsAttention is forced to false below.
            bool isRebuildingAfterFailure = false;
            if (LastCompletedBuild != null)
            {
                Severity lastCompletedBuildSeverity = GetSeverity(LastCompletedBuild);
                // LastBuild cannot be null here, because a completed build exists and so the list
                // is not empty.
                if (lastCompletedBuildSeverity >= Severity.Warning && LastBuild.IsRunningOrQueued)
                {
                    Severity = Severity.Warning;
                    isRebuildingAfterFailure = true;
                }
                else
                {
                    Severity = lastCompletedBuildSeverity;
                }
            }
            else
            {
                Severity = Severity.Ok;
            }
            // A running or queued last build shows a green icon when nothing has completed yet or
            // the last completed build Succeeded. Any other completed status, PartiallySucceeded
            // included, turns the icon yellow.
            if (LastBuild != null)
            {
                if (LastBuild.Status == BuildStatus.Running)
                {
                    if (LastCompletedBuild == null || LastCompletedBuild.Status == BuildStatus.Succeeded)
                    {
                        IconType = DashboardIconType.GreenPlay;
                    }
                    else
                    {
                        IconType = DashboardIconType.YellowPlay;
                    }
                }
                else if (LastBuild.Status == BuildStatus.Queued)
                {
                    if (LastCompletedBuild == null || LastCompletedBuild.Status == BuildStatus.Succeeded)
                    {
                        IconType = DashboardIconType.GreenQueue;
                    }
                    else
                    {
                        IconType = DashboardIconType.YellowQueue;
                    }
                }
            }
            else
            {
                IconType = DashboardIconType.GreySquareQuestion;
            }

            // A completed last build gets no icon above, so its icon comes from Severity.
            if (IconType == DashboardIconType.None)
            {
                IconType = GetBuildDefinitionIcon(Severity);
            }

            // StatusMessage is filled here only if it is still null after base construction. The
            // last-change prefix is requested only when a build exists.
            if (StatusMessage == null)
            {
                if (LastBuild == null)
                {
                    StatusMessage = "No recent builds";
                    NotificationMessage = "";
                }
                else
                {
                    StatusMessage = LastBuild.StatusMessage;
                    NotificationMessage = LastBuild.NotificationMessage;
                    EstimatedCompletionTime = LastBuild.EstimatedCompletionTime;
                    PrependLastChangeToStatusMessage = true;
                }
            }

            if (isRebuildingAfterFailure)
            {
                NeedsAttention = false;
            }
            else
            {
                // IsAcknowledged and IsWorkedOn come from the base class. Any non-Ok severity
                // needs attention unless someone has acknowledged it or is working on it.
                NeedsAttention = Severity != Severity.Ok && !IsAcknowledged && !IsWorkedOn;
            }
            
            CanQueueNewBuild = ServerContext.CurrentUser != null;

            // LastChange is the greatest LastActivity over all builds. With no dated builds,
            // DefaultIfEmpty yields default(DateTime), which is DateTime.MinValue.
            LastChange =
                Builds.Select(b => b.LastActivity)
                     .Where(d => d.HasValue)
                     .Select(d => d.Value)
                     .DefaultIfEmpty()
                     .Max();
        }

        public override MonitorableEntityType Type => MonitorableEntityType.BuildDefinition;

        public override DashboardIconType IconType { get; protected init; }

        public override bool HasUniqueName { get; }

        public override string Category { get; }

        public override string UniqueName { get; }

        public override Severity Severity { get; protected init; }

        public override bool NeedsAttention { get; }

        /// <summary>
        /// Yields lazily: this entry first, then each build's descendants in list order.
        /// </summary>
        public override IEnumerable<EntityViewModelBase> GetEntityWithDescendants()
        {
            yield return this;
            foreach (EntityViewModelBase e in Builds.SelectMany(se => se.GetEntityWithDescendants()))
            {
                yield return e;
            }
        }

        public override DateTime LastChange { get; }

        public BuildBranchUri Uri => (BuildBranchUri) base.Uri;

        public string BranchName { get; private set; }

        public string BranchDisplayName { get; private set; }

        public ServerContext ServerContext { get; }

        public string NotificationMessage { get; }

        public DateTime? EstimatedCompletionTime { get; }

        public ImmutableList<BuildViewModel> Builds { get; }

        public BuildViewModel LastBuild { get; }

        public BuildViewModel LastCompletedBuild { get; }

        public bool CanQueueNewBuild { get; }

        /// <summary>
        /// True only while the last build is running or queued. It is false when there are no
        /// builds.
        /// </summary>
        public override bool HasTransitiveSeverity => LastBuild?.IsRunningOrQueued ?? false;

        /// <summary>
        /// Used only when no play, queue or question icon was chosen. An unmapped severity throws.
        /// </summary>
        private static DashboardIconType GetBuildDefinitionIcon(Severity severity)
        {
            switch (severity)
            {
                case Severity.Ok:
                    return DashboardIconType.GreenSquareCheck;
                case Severity.Info:
                    return DashboardIconType.BlueInfo;
                case Severity.Warning:
                    return DashboardIconType.YellowSquareCheck;
                case Severity.Critical:
                    return DashboardIconType.RedCross;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The estimate is the duration of the last Succeeded build. Only if there is none does it
        /// use the last PartiallySucceeded one. A build from 10:00 to 10:25 gives 25 minutes. The
        /// result is null when no such build exists or either time is missing.
        /// </summary>
        private static TimeSpan? GetEstimatedBuildDuration(IList<BuildState> builds)
        {
            BuildState latestSuccessfulBuild = builds.LastOrDefault(b => b.Status == BuildStatus.Succeeded) ?? builds.LastOrDefault(b => b.Status == BuildStatus.PartiallySucceeded);
            if (latestSuccessfulBuild != null)
            {
                DateTime? finishTime = latestSuccessfulBuild.FinishTime;
                DateTime? startTime = latestSuccessfulBuild.StartTime;
                if (finishTime != null && startTime != null)
                {
                    return finishTime.Value - startTime.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Makes one BuildViewModel per BuildState, in the same order, so LastOrDefault in the
        /// constructor picks the last state in branchState.Builds.
        /// </summary>
        private static ImmutableList<BuildViewModel> GetBuilds(BuildBranchUri uri, BuildBranchState branchState, ServerContext serverContext, EntityExtensions entityExtensions, string branchDisplayName, DashboardContext dashboardContext)
        {
            var builds = ImmutableList<BuildViewModel>.Empty;
            TimeSpan? estimatedBuildDuration = GetEstimatedBuildDuration(branchState.Builds);
            foreach (BuildState state in branchState.Builds)
            {
                var isTriggeredByCurrentUser = false;
                if (state.TriggeredByUser != null && serverContext.CurrentUser != null)
                {
                    // A build also counts as the current user's when its triggering user is
                    // anywhere in AllServersUsers. The check is made only when both users are
                    // known.
                    isTriggeredByCurrentUser = state.TriggeredByUser == serverContext.CurrentUser || dashboardContext.AllServersUsers.Contains(state.TriggeredByUser);
                }
                // Lifted addition: a missing start time or duration gives null. A start of 14:00
                // plus 25 minutes gives 14:25.
                DateTime? estimatedCompletionTime = state.StartTime + estimatedBuildDuration;
                // Two texts per build. The status text may show work-on activity. The notification
                // text may show an ETA or who first broke the build.
                string statusMessage = GetShortSummaryForBuild(state, branchState.Builds, entityExtensions, estimatedCompletionTime, false);
                string notificationMessage = GetShortSummaryForBuild(state, branchState.Builds, entityExtensions, estimatedCompletionTime, true);
                if (!string.IsNullOrEmpty(branchDisplayName))
                {
                    // Gives, for example, "Queued [main]". There is no suffix for "~all" or
                    // "~default" branches, whose display name stays null.
                    notificationMessage = notificationMessage + " [" + branchDisplayName + "]";
                }

                var buildViewModel = new BuildViewModel(
                    uri,
                    state.Id,
                    state,
                    isTriggeredByCurrentUser,
                    statusMessage,
                    notificationMessage,
                    estimatedBuildDuration);
                builds = builds.Add(buildViewModel);
            }
            return builds;
        }

        /// <summary>
        /// Prefers the last build's URL and falls back to the definition's own URL when that is
        /// null or empty.
        /// </summary>
        private static string GetWebUrl(BuildBranchState branchState, BuildDefinitionMetadata metadata)
        {
            string url = branchState?.Builds?.LastOrDefault()?.WebUrl;
            if (!string.IsNullOrEmpty(url))
            {
                return url;
            }

            return metadata.WebUrl;
        }

        private void SetBranchMetadata(BuildBranchState branchState, BranchTrackingSettings branchTrackingSettings)
        {
            BranchName = branchState.Id;
            // The "~all" and "~default" pseudo-branches keep BranchDisplayName null.
            if (BranchName != "~all" && BranchName != "~default")
            {
                BranchDisplayName = CleanupBranchName(branchState.Id, branchTrackingSettings);
            }
        }

        /// <summary>
        /// Transforms are applied in order, each to the output of the one before, ignoring case. A
        /// match "^refs/heads/" with an empty transform turns "refs/heads/main" into "main".
        /// </summary>
        private string CleanupBranchName(string branchName, BranchTrackingSettings branchTrackingSettings)
        {
            string cleanedUpBranchName = branchName;
            foreach (RegexTransform regex in branchTrackingSettings.BranchDisplayNameTransforms)
            {
                cleanedUpBranchName = Regex.Replace(cleanedUpBranchName, regex.Match, regex.Transform,
                    RegexOptions.IgnoreCase);
            }
            return cleanedUpBranchName;
        }

        /// <summary>
        /// "~all" keeps the plain definition id. Any other branch, "~default" included, is
        /// appended, so id "42" on branch "main" becomes "42:main".
        /// </summary>
        private static string GetId(BuildDefinitionMetadata metadata, BuildBranchState branchState)
        {
            string id = metadata.Id;
            if (branchState != null && branchState.Id != "~all")
            {
                id = id + ":" + branchState.Id;
            }
            return id;
        }

        public override string ToString()
        {
            return Name + " " + StatusMessage;
        }

        /// <summary>
        /// forNotification picks between the status text and the notification text for the same
        /// build.
        /// </summary>
        private static string GetShortSummaryForBuild(BuildState build, IList<BuildState> builds, EntityExtensions entityExtensions, DateTime? estimatedCompletionTime, bool forNotification)
        {
            switch (build.Status)
            {
                case BuildStatus.Queued:
                    return "Queued";
                case BuildStatus.Running:
                    return GetMessageWhenBuildIsRunning(build, builds, entityExtensions, estimatedCompletionTime, forNotification);
                case BuildStatus.Succeeded:
                    return GetMessageWhenBuildSucceeded(build);
                case BuildStatus.PartiallySucceeded:
                case BuildStatus.Failed:
                    return GetMessageWhenBuildFailed(build, builds, entityExtensions, forNotification);
                case BuildStatus.Canceled:
                    // In the status text only, active work-on activity replaces "Canceled".
                    // Statuses not listed fall back to the enum name.
                    if (!forNotification && entityExtensions.GetActivitiesInProgress(ActivityType.WorkOn).Any())
                    {
                        return GetActivitiesMessage(entityExtensions);
                    }
                    return "Canceled";
                default:
                    return build.Status.ToString();
            }
        }

        private static string GetMessageWhenBuildIsRunning(BuildState build, IList<BuildState> builds, EntityExtensions entityExtensions, DateTime? estimatedCompletionTime, bool forNotification)
        {
            string message;
            // Work-on activity replaces the running text only when the last completed build in the
            // list was not Succeeded.
            if (!forNotification && entityExtensions.GetActivitiesInProgress(ActivityType.WorkOn).Any())
            {
                BuildState previousBuild = builds.LastOrDefault(b => BuildViewModel.StatusIsCompleted(b.Status));
                if (previousBuild != null && previousBuild.Status != BuildStatus.Succeeded)
                {
                    return GetActivitiesMessage(entityExtensions);
                }
            }
            message = "";
            if (build.TriggeredByUser?.DisplayName != null)
            {
                message = message + build.TriggeredByUser?.DisplayName;
            }
            else
            {
                // Without a triggering user's display name the text is "Running". A notification
                // then reads like "Running. ETA: " plus the local short time.
                message = "Running";
            }
            if (forNotification && estimatedCompletionTime != null)
            {
                message = (message + ". ETA: ") + estimatedCompletionTime.Value.ToLocalTime().ToString("t");
            }
            return message;
        }

        /// <summary>
        /// Canceled counts as Critical, the same as Failed. PartiallySucceeded is only a Warning.
        /// </summary>
        private static Severity GetSeverity(BuildViewModel build)
        {
            switch (build.Status)
            {
                case BuildStatus.None:
                case BuildStatus.Queued:
                case BuildStatus.Running:
                case BuildStatus.Succeeded:
                    return Severity.Ok;
                case BuildStatus.PartiallySucceeded:
                    return Severity.Warning;
                case BuildStatus.Failed:
                case BuildStatus.Canceled:
                    return Severity.Critical;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns the history from the oldest build up to and including this one. An index of 0 or
        /// -1 (not found) yields just the build itself. An index of 3 yields four builds.
        /// </summary>
        private static BuildState[] GetBuildAndPreviousHistory(BuildState build, IList<BuildState> builds)
        {
            int index = builds.IndexOf(build);
            if (index <= 0)
            {
                return new[] { build };
            }
            return builds.Take(index + 1).ToArray();
        }

        private static string GetMessageWhenBuildSucceeded(BuildState build)
        {
            return build.TriggeredByUser?.DisplayName ?? "";
        }

        private static string GetMessageWhenBuildFailed(BuildState build, IList<BuildState> builds, EntityExtensions entityExtensions, bool forNotification)
        {
            if (!forNotification && entityExtensions.GetActivitiesInProgress(ActivityType.WorkOn).Any())
            {
                return GetActivitiesMessage(entityExtensions);
            }
            // The series is oldest first and ends with this build. The loop walks backwards over
            // the unbroken run of Canceled, Failed or PartiallySucceeded builds. For [Succeeded,
            // Failed, Canceled, Failed], the walk stops at Succeeded and picks index 1. A Running,
            // Queued or None status also stops the walk.
            BuildState[] buildsInTheSeries = GetBuildAndPreviousHistory(build, builds);
            BuildState earliestFailedBuild = buildsInTheSeries.Last();

            for (int i = buildsInTheSeries.Length - 2; i >= 0; i--)
            {
                if (!BuildViewModel.StatusIsNotSuccessfull(buildsInTheSeries[i].Status))
                {
                    break;
                }
                earliestFailedBuild = buildsInTheSeries[i];
            }

            string earliestFailedBuildRequestedByDisplayName = earliestFailedBuild?.TriggeredByUser?.DisplayName;

            // Reached when the whole history is unsuccessful or the build is the only entry. The
            // text is then just the earliest triggerer's name, or empty.
            if (earliestFailedBuild == buildsInTheSeries.First())
            {
                return earliestFailedBuildRequestedByDisplayName ?? "";
            }
            if (forNotification)
            {
                // The notification joins this build's triggerer and the first breaker, as "A.
                // First broken by B". Either part may be missing.
                string statusMessage = build?.TriggeredByUser?.DisplayName ?? "";
                if (!string.IsNullOrEmpty(earliestFailedBuildRequestedByDisplayName))
                {
                    if (!string.IsNullOrEmpty(statusMessage))
                    {
                        statusMessage = statusMessage + ". ";
                    }
                    statusMessage = statusMessage + "First broken by " + earliestFailedBuildRequestedByDisplayName;
                }
                return statusMessage;
            }
            // The status text names only the first breaker, using "Somebody" when that name is
            // unknown.
            return ((earliestFailedBuildRequestedByDisplayName ?? "Somebody") + " broke the build");
        }
    }
}
