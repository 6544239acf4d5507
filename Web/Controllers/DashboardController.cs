/*
 * Exposes HTTP endpoints that fetch the dashboard view model from an injected manager and return
 * it, or a reduced status object, as formatted JSON, and that forward focus and unfocus requests
 * to the same manager.
 */
using System.Threading.Tasks;
using Jalrivan.Common;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Web.Models.Home;
using Web.Services;

namespace Web.Controllers
{
    /// <summary>
    /// NoStore tells clients and proxies not to cache any response here, so each status poll
    /// reaches the server.
    /// </summary>
    [ResponseCache(NoStore = true)]
    public class DashboardController : Controller
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IDashboardManager dashboardManager;

        public DashboardController(IDashboardManager dashboardManager)
        {
            this.dashboardManager = dashboardManager;
        }

        public async Task<IActionResult> GetDashboard()
        {
            var data = await dashboardManager.GetDashboardViewModel();
            return Json(data, JsonSerializerUtils.FormattedSettings);
        }
        
        public async Task<IActionResult> GetStatus()
        {
            // Builds the full view model, then copies only its severity and the attention and
            // focus flags into a smaller response.
            var dashboard = await dashboardManager.GetDashboardViewModel();
            var status = new GetStatusResponseDto
            {
                StatusCode = dashboard.Severity,
                NeedsAttention = dashboard.NeedsAttention,
                InFocusMode = dashboard.InFocusMode,
            };
            
            return Json(status, JsonSerializerUtils.FormattedSettings);
        }

        [HttpGet, HttpPost]
        public async Task Focus()
        {
            await dashboardManager.Focus();
        }

        [HttpGet, HttpPost]
        public async Task UnFocus()
        {
            await dashboardManager.UnFocus();
        }
    }
}
