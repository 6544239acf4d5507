using System.Collections.Generic;
using Jalrivan.Common;
using Jalrivan.Entities;

namespace Web.Services.Notification
{
    /// <summary>
    /// The notifications after a revision, and the revision of the last of them.
    /// </summary>
    public class NotificationList
    {
        public int Revision { get; set; }
        public List<RevisionedNotification> Notifications { get; set; } = new();
    }

    public class RevisionedNotification
    {
        public int Revision { get; set; }
        public Notification Notification { get; set; }
    }

    /// <summary>
    /// How many notifications were raised, and how many of those were shown.
    /// </summary>
    public class NotificationStatistics
    {
        public int Total { get; set; }
        public int Shown { get; set; }
        public int Trackable { get; set; }
    }

    /// <summary>
    /// Which notifications the user wants to see.
    /// </summary>
    public class NotificationSettings : ISettingsBase
    {
        public bool Enabled { get; set; } = true;
        public BuildNotificationLevel BuildNotificationLevel { get; set; } = BuildNotificationLevel.AllBuilds;
        public bool ShowInFocusMode { get; set; }

        public ISettingsBase Clone() => CloneUtils.ShalowClone(this);
    }
}
