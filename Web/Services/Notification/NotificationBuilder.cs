using System.Collections.Generic;
using System.Linq;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Uri.V1;
using Web.Models;
using Web.Services.Builds;
using Web.ViewModels;
using Web.ViewModels.V3;
using DashboardViewModel = Web.ViewModels.V3.DashboardViewModel;

namespace Web.Services.Notification
{
    /// <summary>
    /// Compares the entities on the dashboards' panels before and after a change. Only entities on
    /// both sides give notifications: a build that started or ended, an activity that started, a
    /// release whose last release changed status and a work item query whose severity changed. An
    /// investigation of a build shows as its activity and gives a BuildInvestigationNotification.
    /// </summary>
    public class NotificationBuilder : INotificationBuilder
    {
        private static readonly Dictionary<BuildStatus, (NotificationType Type, NotificationIconType Icon)> BuildNotifications = new()
        {
            [BuildStatus.Running] = (NotificationType.BuildStarted, NotificationIconType.GreenPlay),
            [BuildStatus.Succeeded] = (NotificationType.BuildSucceeded, NotificationIconType.GreenSquareCheck),
            [BuildStatus.PartiallySucceeded] = (NotificationType.BuildPartiallySucceeded, NotificationIconType.YellowSquareCheck),
            [BuildStatus.Failed] = (NotificationType.BuildFailed, NotificationIconType.RedCross),
        };

        private static readonly Dictionary<ReleaseStatus, (NotificationType Type, NotificationIconType Icon)> ReleaseNotifications = new()
        {
            [ReleaseStatus.InProgress] = (NotificationType.ReleaseInProgress, NotificationIconType.GreenPlay),
            [ReleaseStatus.Succeeded] = (NotificationType.ReleaseSucceeded, NotificationIconType.GreenSquareCheck),
            [ReleaseStatus.PartiallySucceeded] = (NotificationType.ReleasePartiallySucceeded, NotificationIconType.YellowSquareCheck),
            [ReleaseStatus.Failed] = (NotificationType.ReleaseFailed, NotificationIconType.RedCross),
            [ReleaseStatus.Canceled] = (NotificationType.ReleaseCanceled, NotificationIconType.RedStop),
            [ReleaseStatus.PendingApproval] = (NotificationType.ReleasePendingApproval, NotificationIconType.GreySquarePerson),
            [ReleaseStatus.Rejected] = (NotificationType.ReleaseRejected, NotificationIconType.RedSquareHand),
            [ReleaseStatus.Scheduled] = (NotificationType.ReleaseScheduled, NotificationIconType.GreySquareClock),
        };

        private static readonly Dictionary<ActivityType, (NotificationType Type, NotificationIconType Icon)> ActivityNotifications = new()
        {
            [ActivityType.Investigate] = (NotificationType.InvestigationStarted, NotificationIconType.BlueSquarePerson),
            [ActivityType.Review] = (NotificationType.ReviewStarted, NotificationIconType.Review),
            [ActivityType.WorkOn] = (NotificationType.WorkingOnStarted, NotificationIconType.Wrench),
        };

        private static readonly Dictionary<Severity, NotificationIconType> SeverityIcons = new()
        {
            [Severity.Ok] = NotificationIconType.GreenSquareCheck,
            [Severity.Info] = NotificationIconType.BlueInfo,
            [Severity.Warning] = NotificationIconType.YellowWarning,
            [Severity.Critical] = NotificationIconType.RedWarning,
        };

        public IEnumerable<Notification> GetNotifications(ICollection<DashboardViewModel> oldModels, ICollection<DashboardViewModel> newModels)
        {
            var oldEntities = GetEntities(oldModels);
            var notifications = new List<Notification>();
            var startedActivities = new HashSet<System.Guid>();
            foreach (var entity in GetEntities(newModels).Values)
            {
                if (!oldEntities.TryGetValue(entity.Uri, out var old))
                {
                    continue;
                }

                var oldActivities = old.Activities.Where(a => a.InProgress).Select(a => a.Id).ToHashSet();
                // An investigation shows on each branch of its definition, and is told about once.
                foreach (var activity in entity.Activities.Where(a => a.InProgress && !oldActivities.Contains(a.Id) && startedActivities.Add(a.Id)))
                {
                    if (ActivityNotifications.TryGetValue(activity.Type, out var n))
                    {
                        var message = $"{activity.User?.DisplayName} is {MonitorableEntityViewModelBase.GetActivityInProgressText(activity.Type)}";
                        notifications.Add(entity is BuildDefinitionViewModel investigated && activity.Type == ActivityType.Investigate
                            ? new BuildInvestigationNotification(message, n.Type, n.Icon, investigated, new Investigation { Id = activity.Id, EntityUri = activity.TargetUri,
                                InvestigatedBy = new User(activity.User?.Id.ToString("N"), activity.User?.DisplayName), Created = activity.Started, ExpiresAt = activity.ExpiresAt, IsActive = true })
                            : new ActivityNotification(message, n.Type, n.Icon, entity, activity));
                    }
                }

                switch (entity)
                {
                    case BuildDefinitionViewModel definition when old is BuildDefinitionViewModel oldDefinition:
                        foreach (var build in definition.Builds)
                        {
                            // A build is told about once per status it reaches: started, then ended.
                            var oldBuild = oldDefinition.Builds.FirstOrDefault(b => b.Id == build.Id);
                            if (oldBuild?.Status != build.Status && BuildNotifications.TryGetValue(build.Status, out var n))
                            {
                                notifications.Add(new BuildNotification(build.NotificationMessage, n.Type, n.Icon, definition, build));
                            }
                        }

                        break;
                    case ReleaseDefinitionViewModel release when old is ReleaseDefinitionViewModel oldRelease && release.LastRelease != null:
                        if ((release.LastRelease.Id != oldRelease.LastRelease?.Id || release.LastRelease.Status != oldRelease.LastRelease.Status) &&
                            ReleaseNotifications.TryGetValue(release.LastRelease.Status, out var r))
                        {
                            notifications.Add(new EntityNotification(release.UniqueName, release.NotificationMessage, r.Type, r.Icon, release.Uri, release.WebUrl));
                        }

                        break;
                    case WorkItemQueryViewModel query when query.Severity != old.Severity:
                        notifications.Add(new EntityNotification(query.UniqueName, query.StatusMessage ?? "", NotificationType.WorkItemQueryStatusChanged,
                            SeverityIcons[query.Severity], query.Uri, query.WebUrl));
                        break;
                }
            }

            return notifications;
        }

        /// <summary>
        /// An entity shown on several panels counts once.
        /// </summary>
        private static Dictionary<EntityUri, IMonitorableEntityViewModel> GetEntities(IEnumerable<DashboardViewModel> dashboards)
        {
            var entities = new Dictionary<EntityUri, IMonitorableEntityViewModel>();
            foreach (var entity in dashboards.SelectMany(d => d.Panels).OfType<EntityListPanelViewModel>().SelectMany(p => p.Entities))
            {
                entities.TryAdd(entity.Uri, entity);
            }

            return entities;
        }
    }
}
