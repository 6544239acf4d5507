/*
 * Abstracts one build server connection: connection settings can be verified and set, after which
 * metadata and state are fetched with cancellation, builds are queued and push notifications are
 * switched per space. An adapter can change its own connection settings and reports them through
 * ConnectionSettingsUpdatedByAdapter. A factory creates adapters by type string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Web.Common;
using Web.Models;

namespace Web.Services.Builds
{
    public interface IServerAdapter
    {
        event EventHandler<ValueEventArgs<IConnectionSettings>> ConnectionSettingsUpdatedByAdapter;
        
        Task VerifyConnectionSettings(IConnectionSettings settings);
        void SetConnectionSettings(IConnectionSettings settings);
        Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken);
        Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken);

        Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null);
        Task<ServerConnectionInfo> GetServerConnectionInfo();

        bool NotificationsSupported { get; }
        /// <summary>
        /// Enabling takes team ids as well as space URIs, while disabling takes only space URIs.
        /// </summary>
        Task EnableNotifications(List<SpaceUri> spaceUris, List<Guid>teamIds);
        Task DisableNotifications(List<SpaceUri> spaceUris);

        string DisplayName { get; }
    }

    public interface IServerAdapterFactory
    {
        IServerAdapter CreateAdapter(string type, string loggingInstanceId);
    }
}
