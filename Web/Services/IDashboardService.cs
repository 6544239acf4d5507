/*
 * Service owning the dashboard collection: it creates, reads, updates, removes, shares and opens
 * dashboards, and lists monitorable entities per server. DashboardStateChanged and StateRevision
 * let callers notice changes, and Refresh and ForceRefresh read state again.
 */
using System;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Monitoring.V2;
using Web.Services.ActionCenter;
using Web.ViewModels.V3;

namespace Web.Services
{
    public interface IDashboardService : IService
    {
        event EventHandler DashboardStateChanged;
        /// <summary>
        /// An int here, while the server collection's StateRevision is a long.
        /// </summary>
        int StateRevision { get; }

        Task<DashboardCollectionStatus> GetDashboardCollectionStatus();
        Task<DashboardCollectionViewModel> GetDashboardCollectionViewModel();

        Task<DashboardSettings> CreateDashboard(string name);
        Task<DashboardSettings> CreateDashboardWithDefaultTemplate(string name);
        Task<DashboardSettings> GetDashboardSettings(Guid dashboardId);
        Task UpdateDashboardSettings(DashboardSettings settings);
        /// <summary>
        /// Like GetDashboardSettings, this takes a dashboard id and returns DashboardSettings.
        /// </summary>
        Task<DashboardSettings> GetDashboard(Guid dashboardId);
        Task<ServerMonitoringSettings[]> GetMonitorableEntities(bool forceRefresh = false);

        Task RemoveDashboard(Guid id);

        Task<DashboardInfo[]> GetCurrentDashboards();
        Task<DashboardInfo[]> GetSharedDashboards();

        Task ShareDashboard(Guid id);
        Task UnShareDashboard(Guid id);
        Task OpenSharedDashboard(Guid id);

        Task Refresh();
        Task ForceRefresh();
    }
}
