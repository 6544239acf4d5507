/*
 * Holds the export and import payload: a version plus each settings group, null when left out.
 * Order -2 serializes Version before members with no set order.
 */
using System.Collections.Generic;
using Jalrivan.Entities.Monitoring.V2;
using Newtonsoft.Json;
using Web.Services.Notification;

namespace Web.Services.Exporter
{
    public class ExportedSettings
    {
        public AppSettings AppSettings;

        [JsonProperty(Order = -2)]
        public int Version { get; set; }
        public NotificationSettings NotificationSettings { get; set; }
        public UiSettings UiSettings { get; set; }
        public BranchTrackingSettings BranchTrackingSettings { get; set; }
        public List<ServerExportRecord> ServerSettings { get; set; }
    }
}
