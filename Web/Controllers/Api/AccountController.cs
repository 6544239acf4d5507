/*
 * Serves the JSON account endpoints under /api/account and passes each request on to the injected
 * account, configuration or subscription manager. Sign-in takes two calls. StartSignIn stores the
 * chosen server choice in the "App" settings and then asks the account manager to start sign-in
 * for the email. CompleteSignIn passes the verification code on and returns the manager's result
 * as JSON. The remaining endpoints read the current user, report the subscription status and build
 * a sign-in link that carries an access code.
 */
using System.Threading.Tasks;
using Jalrivan.Service.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Win32;
using NLog;
using Web.Models.Account;
using Web.Services;
using Jalrivan.Entities.Messages;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Service.Clients;
using System;
using System.Security.Principal;
using System.Web;
using Web.Models.Services;

namespace Web.Controllers.Api
{
  [ResponseCache(NoStore = true)]
  [Route("/api/account/[Action]")]
  public partial class AccountController : Controller
  {
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private readonly IJalrivanAccountManager accountManager;
    private readonly IConfigurationManager configurationManager;
    private readonly ISubscriptionManager subscriptionManager;

    [HttpPost]
    public async Task<IActionResult> StartSignIn([FromBody] StartSigninViewModel model)
    {
      Log.Debug("StartSignIn. Email: '{0}'", model.Email);

      // Model state is checked before any setting is saved or sign-in starts.
      ValidationUtils.EnsureValidModelState(ModelState);

      var appSettings = configurationManager.GetOrCreateSettings<AppSettings>("App");

      // With the enterprise option off, the base URL becomes null, so an enterprise URL saved
      // earlier is cleared rather than kept.
      appSettings.ServiceBaseUrl = model.UseEnterpriseServer ? model.EnterpriseServerUrl : null;
      // The setting is saved before the sign-in call, so it stays stored even if StartSignIn then
      // throws.
      configurationManager.SaveSettings("App", appSettings);

      await accountManager.StartSignIn(model.Email);
      return Ok();
    }

    [HttpPost]
    public async Task<ActionResult<CompleteSignInResponse>> CompleteSignIn([FromBody] CompleteSigninViewModel model)
    {
      ValidationUtils.EnsureValidModelState(ModelState);
      var result = await accountManager.CompleteSignIn(model.VerificationCode);
      return Json(result);
    }

    [HttpPost]
    public async Task<IActionResult> UpdateAccount([FromBody] UpdateAccountViewModel model)
    {
      Log.Debug("UpdateAccount. FirstName: '{0}'. LastName: '{1}'", model.FirstName, model.LastName);
      ValidationUtils.EnsureValidModelState(ModelState);
      await accountManager.UpdateAccount(model.FirstName, model.LastName);
      return Ok();
    }

    [HttpPost]
    public async Task<IActionResult> SignOut()
    {
      Log.Debug("Signing out");
      await accountManager.SignOut();
      return Ok();
    }

    [HttpGet]
    public async Task<ActionResult<JalrivanUser>> GetCurrentUser()
    {
      var user = configurationManager.JalrivanUser;
      return Json(user);
    }

    [HttpGet]
    public async Task<ActionResult<SubscriptionInfoModel>> GetSubscriptionInfo()
    {
      // Waits at most 10,000 ms for the registration update. If the delay finishes first, the
      // update keeps running and the reply uses whatever subscription info is already held.
      var updateRegistrationTask = Task.Run(() => { return accountManager.UpdateClientRegistration(); });
      var resultTask = await Task.WhenAny(updateRegistrationTask, Task.Delay(10000));
      
      if (resultTask != updateRegistrationTask)
      {
        Log.Warn("Timed out updating client registration for subscription retreival");
      }
      
      // With no subscription info, the null-conditional leaves the message null.
      var result = new SubscriptionInfoModel()
      {
        SubscriptionMessage = subscriptionManager.SubscriptionInfo?.StatusDescription
      };

      Log.Debug("Subscription info: {0}", result.SubscriptionMessage);

      return Json(result);
    }

    [HttpPost]
    public async Task<ActionResult<UrlModel>> GetAuthenticatedUrl([FromBody] UrlModel request)
    {      
      // Swaps every "$ServiceUrl$" token for the configured base URL, so "$ServiceUrl$/docs"
      // becomes that base URL followed by "/docs".
      var url = request.Url.Replace("$ServiceUrl$", configurationManager.ServiceBaseUrl);

      string resultUrl;
      try
      {
        var accessCode = await accountManager.GetAccessCode();
        
        var isSupportUrl = url.ContainsCI("support.jalrivan.io");

        // Gives, for example, ServiceApiUrl +
        // "v1/authenticate/forSupport?redirectUrl=…&accessCode=…". Both values are URL-encoded, so
        // the target URL's own query survives as one parameter.
        resultUrl = configurationManager.ServiceApiUrl 
          + "v1/authenticate" 
          + (isSupportUrl ? "/forSupport" : "")
          + "?redirectUrl=" + HttpUtility.UrlEncode(url) 
          + "&accessCode=" + HttpUtility.UrlEncode(accessCode);
      }
      catch (Exception ex)
      {
        Log.Warn(ex, "Failed to get authenticated URL");
        // On any failure the caller still gets a usable link: the substituted URL without
        // authentication.
        resultUrl = url;
      }

      return Json(new UrlModel()
      {
        Url = resultUrl
      });

    }
  }

}
