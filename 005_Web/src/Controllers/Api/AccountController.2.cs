using Jalrivan.Entities.Messages;
using Jalrivan.Protocol.V1;
using Jalrivan.Service.Common;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Immutable;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Web.Models.Account;
using Web.Services;
using NLog;

namespace Web.Controllers.Api
{
    [Route("/api/account/[Action]")]
    [ResponseCache(NoStore = true)]
    public partial class AccountController : Controller
    {
        #region Construction

        private static NLog.ILogger Log = LogManager.GetCurrentClassLogger();

        public AccountController(IJalrivanAccountManager accountManager, IConfigurationManager configurationManager, ISubscriptionManager subscriptionManager, IJalrivanTeamManager teamManager)
        {
            this.accountManager = accountManager;
            this.configurationManager = configurationManager;
            this.subscriptionManager = subscriptionManager;
            this.teamManager = teamManager;
        }

        #endregion
        /// <summary>
        /// Start the sign-in process for an account.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> StartSignIn([FromBody]StartSigninViewModel model)
        {
            Log.Debug("StartSignIn. Email: '{0}'", model.Email);

            ValidationUtils.EnsureValidModelState(ModelState);
            var settings = configurationManager.GetOrCreateSettings<AppSettings>("App");
            settings.ServiceBaseUrl = (model.UseEnterpriseServer) ? model.EnterpriseServerUrl : null;
            configurationManager.SaveSettings("App", settings);

            await accountManager.StartSignIn(model.Email);
            return Ok();
        }

        /// <summary>
        /// Complete the sign-in process with the supplied verification code.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CompleteSignIn([FromBody]CompleteSigninViewModel model)
        {
            ValidationUtils.EnsureValidModelState(ModelState);

            var response = await accountManager.CompleteSignIn(model.VerificationCode);
            return Json(response);
        }

        /// <summary>
        /// Update the user's account details
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> UpdateAccount([FromBody]UpdateAccountViewModel model)
        {
            Log.Debug("UpdateAccount. FirstName: '{0}'. LastName: '{1}'", model.FirstName, model.LastName);

            ValidationUtils.EnsureValidModelState(ModelState);

            await accountManager.UpdateAccount(model.FirstName, model.LastName);
            return Ok();
        }

        /// <summary>
        /// Sign out user account
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> SignOut()
        {
            Log.Debug("Signing out");

            await accountManager.SignOut();
            return Ok();
        }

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

            var loadTeamTask = Task.Run(async () =>
            {
                var team = await teamManager.GetMyTeam();
                if (team != null)
                {
                    accountInfoModel.TeamName = team.Name;
                }
            });

            var firstTask = await Task.WhenAny(loadTeamTask, Task.Delay(5000));
            if (firstTask != loadTeamTask)
            {
                Log.Warn("Timed out loading team info");
                accountInfoModel.TeamName = "[Timeout. Check your internet connection.]";
            }

            return Json(accountInfoModel);
        }

        /// <summary>
        /// Returns the subscription info from the server
        /// </summary>
        public async Task<IActionResult> GetSubscriptionInfo()
        {
            var updateRegistrationTask = Task.Run(() => accountManager.UpdateClientRegistration());
            var firstTask = await Task.WhenAny(updateRegistrationTask, Task.Delay(10000));
            if (firstTask != updateRegistrationTask) 
            {
                Log.Warn("Timed out updating client registration for subscription retreival");
            }

            var subscriptionViewModel = new SubscriptionInfoModel
            {
                SubscriptionMessage = subscriptionManager.SubscriptionInfo?.StatusDescription
            };
            Log.Debug("Subscription info: {0}", subscriptionViewModel.SubscriptionMessage);


            return Json(subscriptionViewModel);
        }

        /// <summary>
        /// Get an authenticated url to a web link on the server with the accessCode
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> GetAuthenticatedUrl([FromBody]UrlModel request)
        {
            var accessCode = await accountManager.GetAccessCode();
            var url = request.Url.Replace("$ServiceUrl$", configurationManager.ServiceBaseUrl);
            var authenticatedUrl = $"{configurationManager.ServiceApiUrl}v1/authenticate?redirectUrl={HttpUtility.UrlEncode(url)}&accessCode={HttpUtility.UrlEncode(accessCode)}";
            return Json(new UrlModel { Url = authenticatedUrl });
        }
    }
}
