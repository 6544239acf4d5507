using System.Threading.Tasks;
using Web.ViewModels;

namespace Web.Services
{
    /// <summary>
    /// The tray's view of the dashboards: the overall status and the user's focus mode.
    /// DashboardService implements it together with IDashboardService, so StateRevision is the
    /// same int on both.
    /// </summary>
    public interface IDashboardManager
    {
        int StateRevision { get; }

        Task<DashboardViewModel> GetDashboardViewModel();
        Task Focus();
        Task UnFocus();
    }
}
