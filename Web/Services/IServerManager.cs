/*
 * Manages one build server instance: its connection settings, monitoring settings, view models and
 * statistics. Connection settings can be verified on their own, and SetConnectionSettings has a
 * flag to skip verification. Events report state, connection setting and metadata changes. Entity
 * operations take URIs: acknowledging with an optional expiry, hiding, restoring hidden branches,
 * queuing builds and investigations.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Messages;
using Jalrivan.Entities.Uri.V1;
using Web.Common;
using Web.Models;
using Web.ViewModels;

namespace Web.Services
{
    public interface IServerManager
    {
        event EventHandler<ValueChangedEvent<ServerViewModel>> StateChanged;
        event EventHandler ConnectionSettingsChanged;
        event EventHandler<ValueChangedEvent<ServerMetadata>> MetadataChanged;

        string ServerType { get; }
        Guid InstanceId { get; }

        bool NotificationsSupported { get; }

        Task<ServerConnectionInfo> GetServerConnectionInfo();
        Task<ServerUri> GetServerUri();
        /// <summary>
        /// Asynchronous, so callers must await whether the server is configured.
        /// </summary>
        Task<bool> IsConfigured();

        Task VerifyConnection(IConnectionSettings connectionSettings);
        IConnectionSettings GetConnectionSettings();
        Task SetConnectionSettings(IConnectionSettings connectionSettings, bool skipVerification = false);
        Task SetMonitoringSettings(ServerMonitoringSettings serverMonitoringSettings);
        Task Acknowledge(IEnumerable<EntityUri> uris, DateTime? expiresAt);
        Task UnAcknowledge(IEnumerable<EntityUri> uris);
        Task<ServerMonitoringSettings> GetMonitoringSettings(bool forceRefresh = false);
        Task<ServerViewModel> GetServerViewModel();
        Task<ServerConfigViewModel> GetServerConfigViewModel();
        Task<ServerStatisticsReport> GetStatistics();

        Task QueueNewBuild(BuildBranchUri uri);
        Task HideEntity(EntityUri uri);
        Task RestoreHiddenBranches(BuildUri uri);
        Task Refresh();
        Task ForceRefresh();

        Task StartInvestigation(EntityUri uri);
        /// <summary>
        /// Takes only the entity URI, while resume and comment also need an investigation Guid.
        /// </summary>
        Task StopMyInvestigations(EntityUri uri);
        Task ResumeInvestigation(EntityUri uri, Guid investigationId);
        Task SetInvestigationComment(EntityUri uri, Guid investigationId, string comment);

        Task EnableNotifications(List<SpaceUri> spaceUris, List<Guid> teamIds);
        /// <summary>
        /// Unlike the adapter's DisableNotifications, this also takes team ids.
        /// </summary>
        Task DisableNotifications(List<SpaceUri> spaceUris, List<Guid> teamIds);
    }
}
