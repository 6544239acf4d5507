/*
 * Builds an action panel's view model and inspects its items, both taking the same dashboard
 * settings and list-panel settings and completing asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrivan.Entities.ActionCenter.V1;
using Web.ViewModels.Dashboard;
using Web.ViewModels.V3;

namespace Web.Services.ActionCenter
{
    public interface IActionCenter
    {
        Task<EntityListPanelViewModel> GetActionPanel(DashboardSettings dashboardSettings, EntityListPanelSettings panelSettings);
        Task<List<ItemInspectionResult>> InspectPanelItemsAsync(DashboardSettings dashboardSettings, EntityListPanelSettings panelSettings);
    }
}
