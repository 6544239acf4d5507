/*
 * Builds a JSON account status: sign-in state and email are read straight from the account
 * manager, while the team name is looked up on a background task that gets five seconds. The
 * constructor keeps the injected managers for these calls.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Web.Models.Account;
using Web.Services;

namespace Web.Controllers.Api
{
    public partial class AccountController : Controller
    {
        #region Construction

        private readonly IJalrivanTeamManager teamManager;

        public AccountController(IJalrivanAccountManager accountManager, IConfigurationManager configurationManager, ISubscriptionManager subscriptionManager, IJalrivanTeamManager teamManager)
        {
            this.accountManager = accountManager;
            this.configurationManager = configurationManager;
            this.subscriptionManager = subscriptionManager;
            this.teamManager = teamManager;
        }

        #endregion
        /// <summary>
        /// Returns the status of the user's jalrivan account
        /// </summary>
        public async Task<IActionResult> GetAccountInfo()
        {
            var accountInfoModel = new AccountInfoModel
            {
                IsSignedIn = accountManager.IsSignedIn,
                UserEmail = accountManager.UserEmail
            };

            // The task only returns the team name, so a late finish cannot touch the model; a
            // failure is logged and leaves no team name.
            var loadTeamTask = Task.Run(async () =>
            {
                try
                {
                    var team = await teamManager.GetMyTeam();
                    return team?.Name;
                }
                catch (System.Exception ex)
                {
                    Log.Warn(ex, "Cannot load team info");
                    return null;
                }
            });

            // WhenAny hands back whichever task ends first; a lookup taking 7000 ms loses to the
            // 5000 ms delay and keeps running unobserved.
            var firstTask = await Task.WhenAny(loadTeamTask, Task.Delay(5000));
            if (firstTask != loadTeamTask)
            {
                Log.Warn("Timed out loading team info");
                // The timeout text is stored as the team name itself.
                accountInfoModel.TeamName = "[Timeout. Check your internet connection.]";
            }
            else
            {
                // The task has already finished, so Result does not block, and since the lambda
                // catches its exceptions it yields a name or null.
                accountInfoModel.TeamName = loadTeamTask.Result;
            }

            return Json(accountInfoModel);
        }
    }
}
