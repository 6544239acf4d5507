/*
 * Keeps older action names for reading and writing app and UI settings, each forwarding to the
 * matching Get or Set action of this partial controller.
 */
using Web.Models.Home;
using Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace Web.Controllers.Api
{
    /// <summary>
    /// The older names of the app and UI settings actions.
    /// </summary>
    public partial class SettingsController : Controller
    {
        [HttpGet]
        public IActionResult AppSettings() => GetAppSettings().Result;

        /// <summary>
        /// Shares its name with the GET action above; the HTTP method attribute decides which
        /// overload runs.
        /// </summary>
        [HttpPost]
        public IActionResult AppSettings([FromBody]SettingsViewModel model) => SetAppSettings(model);

        [HttpGet]
        public IActionResult UiSettings() => GetUiSettings().Result;

        [HttpPost]
        public IActionResult UiSettings([FromBody] UiSettings settings) => SetUiSettings(settings);
    }
}
