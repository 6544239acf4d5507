using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrivan.Common;
using Nito.AsyncEx;
using NLog;
using Web.Services.Spaces;
using Web.ViewModels.V3;

namespace Web.Services.Notification
{
    /// <summary>
    /// On each dashboard state change, builds the notifications between the previous dashboards and
    /// the current ones, keeps those the user subscribed to and numbers them with a growing
    /// revision. The first change only sets the starting point.
    /// </summary>
    public class NotificationManager : ServiceBase, INotificationManager
    {
        private const int MaxKeptNotifications = 100;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IDashboardService dashboardService;
        private readonly INotificationBuilder notificationBuilder;
        private readonly INotificationFilter notificationFilter;
        private readonly ISharedStateManager sharedStateManager;
        private readonly AsyncLock updateLock = new AsyncLock();
        private readonly object syncRoot = new object();
        private readonly List<RevisionedNotification> notifications = new List<RevisionedNotification>();
        private ICollection<DashboardViewModel> previousDashboards;
        private int revision;
        private readonly NotificationStatistics statistics = new NotificationStatistics();

        public NotificationManager(IDashboardService dashboardService, INotificationBuilder notificationBuilder,
            INotificationFilter notificationFilter, ISharedStateManager sharedStateManager)
        {
            this.dashboardService = dashboardService;
            this.notificationBuilder = notificationBuilder;
            this.notificationFilter = notificationFilter;
            this.sharedStateManager = sharedStateManager;
        }

        public int GetCurrentRevision()
        {
            lock (this.syncRoot)
            {
                return this.revision;
            }
        }

        /// <summary>
        /// The list's Revision is that of its last notification, or the current one when none is
        /// newer than the given revision.
        /// </summary>
        public NotificationList GetNotificationsSinceRevision(long revision)
        {
            lock (this.syncRoot)
            {
                var list = new NotificationList { Revision = this.revision };
                list.Notifications.AddRange(this.notifications.Where(n => n.Revision > revision));
                return list;
            }
        }

        public NotificationStatistics GetStatistics()
        {
            lock (this.syncRoot)
            {
                return new NotificationStatistics { Total = this.statistics.Total, Shown = this.statistics.Shown, Trackable = this.statistics.Trackable };
            }
        }

        protected override void DoStart()
        {
            this.dashboardService.DashboardStateChanged += OnDashboardStateChanged;
        }

        protected override void DoStop()
        {
            this.dashboardService.DashboardStateChanged -= OnDashboardStateChanged;
        }

        private async void OnDashboardStateChanged(object sender, EventArgs e)
        {
            try
            {
                await Update();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Cannot build notifications");
            }
        }

        /// <summary>
        /// Changes are handled one at a time, so each comparison starts from the dashboards the
        /// previous one ended with.
        /// </summary>
        private async Task Update()
        {
            using (await this.updateLock.LockAsync())
            {
                var dashboards = (await this.dashboardService.GetDashboardCollectionViewModel()).Dashboards;
                var previous = this.previousDashboards;
                this.previousDashboards = dashboards;
                if (previous == null)
                {
                    return;
                }

                var built = this.notificationBuilder.GetNotifications(previous, dashboards).ToArray();
                var inFocusMode = this.sharedStateManager.GetMyUserState().FocusModeSinceDate.HasValue;
                var shown = this.notificationFilter.GetUserSubscribedNotifications(built, inFocusMode);

                lock (this.syncRoot)
                {
                    this.statistics.Total += built.Length;
                    this.statistics.Shown += shown.Length;
                    this.statistics.Trackable += shown.OfType<EntityNotification>().Count();
                    foreach (var notification in shown)
                    {
                        Log.Debug("Notification: {0}", notification);
                        this.notifications.Add(new RevisionedNotification { Revision = ++this.revision, Notification = notification });
                    }

                    if (this.notifications.Count > MaxKeptNotifications)
                    {
                        this.notifications.RemoveRange(0, this.notifications.Count - MaxKeptNotifications);
                    }
                }
            }
        }
    }
}
