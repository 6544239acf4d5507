/*
 * Extends a server adapter into a service that keeps its own server state and metadata current and
 * raises change events for both. It also raises an event when its connection state changes. It can
 * be refreshed, force-refreshed or scheduled to recheck, given new monitoring settings, and asked
 * for statistics. A factory creates adapters from a type string and a logging instance id.
 */
using System;
using System.Threading.Tasks;
using Jalrivan.Common;
using Web.Common;
using Web.Models;

namespace Web.Services.Builds
{
    public interface ISelfUpdatingServerAdapter : IServerAdapter, IService
    {
        event EventHandler<ValueChangedEvent<ServerState>> ServerStateChanged;
        event EventHandler<ValueChangedEvent<ServerMetadata>> ServerMetadataChanged;
        event EventHandler ConnectionStateChanged;

        Task<ServerState> GetState();
        Task Refresh();
        Task ForceRefresh();
        Task SetMonitoringSettings(Jalrivan.Entities.Monitoring.V2.ServerMonitoringSettings monitoringSettings);
        void ScheduleRecheck();
        Task UpdateServerMetadata();
        SelfUpdatingAdapterStats GetStatistics();
    }

    public interface ISelfUpdatingServerAdapterFactory
    {
        ISelfUpdatingServerAdapter CreateAdapter(string type, string loggingInstanceId);
    }
}
