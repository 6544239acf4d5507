/*
 * Stores per-key suppression dates for the user guide in UserGuideSettings. The set and clear
 * actions each load the whole settings object, change one entry and save it back.
 */
using Microsoft.AspNetCore.Mvc;
using NLog;
using System;
using Web.Services;
using Web.Services.UserGuide;

namespace Web.Controllers.Api
{
    [Route ("/api/[controller]/[action]")]
    [ResponseCache (NoStore = true)]
    public class UserGuideController : Controller
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;

        public UserGuideController(IConfigurationManager configurationManager)
        {
            this.configurationManager = configurationManager;
        }

        [HttpGet]
        public ActionResult<UserGuideSettings> GetSettings()
        {
            var settings = this.configurationManager.GetOrCreateSettings<UserGuideSettings>();
            return this.Json(settings);
        }

        [HttpPost]
        public IActionResult SetSuppression(string key, DateTime date)
        {
            var settings = this.configurationManager.GetOrCreateSettings<UserGuideSettings>();
            // The indexer adds a new key or overwrites the date of an existing one.
            settings.Suppressions[key] = date;
            this.configurationManager.SaveSettings(settings);
            Log.Debug("Updated suppression for {0} until {1} ", key, date);
            return this.Ok();
        }

        [HttpPost]
        public IActionResult ClearSuppression(string key)
        {
            var settings = this.configurationManager.GetOrCreateSettings<UserGuideSettings>();
            // Clearing removes the entry, so GetSettings no longer returns a date for that key.
            settings.Suppressions.Remove(key);
            this.configurationManager.SaveSettings(settings);
            Log.Debug("Cleared suppression for {0}", key);
            return this.Ok();
        }
    }
}
