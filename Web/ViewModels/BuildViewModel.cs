/*
 * Holds one build as shown on the dashboard. Fields are copied from a BuildState, and the status
 * and notification texts are computed beforehand. Its URI is the parent branch URI with the build
 * id added. Static status checks here are shared with BuildDefinitionViewModel.
 */
using System;
using System.Linq;
using Jalrivan.Entities;
using Jalrivan.Entities.Uri.V1;
using Web.Models;
using Web.Services.Builds;

namespace Web.ViewModels
{
    public class BuildViewModel : EntityViewModelBase
    {
        public BuildViewModel(BuildBranchUri parentUri, string id, BuildState state, bool isTriggeredByCurrentUser, string statusMessage, string notificationMessage, TimeSpan? estimatedBuildDuration)
            : base(id, id, state.WebUrl, parentUri.AddBuild(id))
        {
            this.IsTriggeredByCurrentUser = isTriggeredByCurrentUser;
            this.StatusMessage = statusMessage;
            this.NotificationMessage = notificationMessage;
            this.Status = state.Status;
            this.QueueTime = state.QueueTime;
            this.StartTime = state.StartTime;
            this.FinishTime = state.FinishTime;
            this.TriggeredByUser = state.TriggeredByUser;
            this.IsPrivateBuild = state.IsPrivateBuild;
            
            // An estimated completion is set only for Running builds with both a known duration
            // and a start time. Otherwise it stays null.
            if (estimatedBuildDuration != null && Status == BuildStatus.Running)
            {
                DateTime? estimatedEndTime = null;
                DateTime? startTime = StartTime;
                if (startTime != null)
                {
                    estimatedEndTime = startTime + estimatedBuildDuration;
                }
                this.EstimatedCompletionTime = estimatedEndTime;
            }
        }

        public BuildUri Uri => (BuildUri) base.Uri;

        /// <summary>
        /// Completed means a final result. None, Queued and Running are not completed.
        /// </summary>
        public static bool StatusIsCompleted(BuildStatus status)
        {
            return status == BuildStatus.Canceled 
                || status == BuildStatus.Failed 
                || status == BuildStatus.PartiallySucceeded 
                || status == BuildStatus.Succeeded;
        }

        /// <summary>
        /// Succeeded is the only completed status left out. Non-final statuses also return false.
        /// </summary>
        public static bool StatusIsNotSuccessfull(BuildStatus status)
        {
            return status == BuildStatus.Canceled
                   || status == BuildStatus.Failed
                   || status == BuildStatus.PartiallySucceeded;
        }

        public BuildStatus Status { get; }

        public DateTime? QueueTime { get; }

        public DateTime? StartTime { get; }

        public DateTime? FinishTime { get; }

        public DateTime? EstimatedCompletionTime { get; }

        /// <summary>
        /// The latest of the start, finish and queue times, or null when all three are missing.
        /// </summary>
        public DateTime? LastActivity
        {
            get
            {
                DateTime[] dates = new[] { StartTime, FinishTime, QueueTime }.Where(d => d != null).Select(d => d.Value).ToArray();
                return dates.Any() ? dates.Max() : (DateTime?)null;
            }
        }

        public User TriggeredByUser { get; }

        /// <summary>
        /// Unlike LastActivity, this takes the first time that is present in the order finish,
        /// start, queue, not the latest one.
        /// </summary>
        public DateTime? Date => FinishTime ?? StartTime ?? QueueTime;

        public bool IsTriggeredByCurrentUser { get; }

        public string StatusMessage { get; }

        public string NotificationMessage { get; }

        public bool IsPrivateBuild { get; }

        public bool IsCompleted => StatusIsCompleted(Status);

        public bool IsRunningOrQueued => Status == BuildStatus.Running || Status == BuildStatus.Queued;

        public bool IsNotSuccessfull => StatusIsNotSuccessfull(Status);
    }
}
