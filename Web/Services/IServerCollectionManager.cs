/*
 * Holds the server managers, each identified by an instance Guid and created from a server type
 * string. Callers list all or only configured servers, find one by ServerUri or id, delete,
 * reorder or restart them; StateRevision and three events signal changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Uri.V1;
using Web.Common;
using Web.Models;
using Web.ViewModels;

namespace Web.Services
{
    public interface IServerCollectionManager : IService
    {
        long StateRevision { get; }
        event EventHandler<ValueChangedEvent<ServerViewModel>> ServerStateChanged;
        event EventHandler<ValueChangedEvent<ServerMetadata>> ServerMetadataChanged;
        event EventHandler ServerListChanged;

        IServerManager AddServer(string serverType);
        /// <summary>
        /// Synchronous because it lists every server, while the configured-only list below is
        /// asynchronous.
        /// </summary>
        IEnumerable<IServerManager> GetServersIncludingNotConfigured();
        Task<IEnumerable<IServerManager>> GetConfiguredServers();
        Task<IServerManager> GetServer(ServerUri serverUri);
        IServerManager GetServerManager(Guid instanceId);
        void DeleteServer(Guid moduleInstanceId);
        void SetOrder(IEnumerable<Guid> instanceOrder);
        void Restart();
    }
}
