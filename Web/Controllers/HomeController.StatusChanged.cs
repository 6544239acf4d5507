/*
 * Long-polls the dashboard state revision each second until it passes the client's token or the
 * wait runs out, returning whether it changed and the latest revision as the next token.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Web.Services;

namespace Web.Controllers
{
    public partial class HomeController : Controller
    {
        private readonly IDashboardManager dashboardManager;

        public async Task<IActionResult> GetStatusChanged(string statusToken, int waitTime = 30 * 1000)
        {
            // An empty token becomes -1, so any non-negative revision counts as changed; a
            // non-numeric token makes long.Parse throw.
            var previousRevision = string.IsNullOrEmpty(statusToken) ? -1 : long.Parse(statusToken);
            var revision = 0L;
            var changed = false;
            var remainingWaitTime = TimeSpan.FromMilliseconds(waitTime);

            do
            {
                revision = dashboardManager.StateRevision;

                if (revision > previousRevision)
                {
                    changed = true;
                    break;
                }

                if (remainingWaitTime > TimeSpan.Zero)
                {
                    await Task.Delay(1000);
                }

                // With waitTime 0, the revision is checked once with no delay before the loop
                // ends.
                remainingWaitTime -= TimeSpan.FromSeconds(1);
            } while (remainingWaitTime > TimeSpan.Zero);

            return Json(new {changed, newStatusToken = revision.ToString()});
        }
    }
}
