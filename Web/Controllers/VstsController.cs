/*
 * Connects an instance to Azure DevOps through an OAuth broker, with a registered workflow
 * carrying state between requests. UpdateConnectionSettings registers a VstsTokenObtainignWorkflow
 * holding the account name, instance id and follow-up action. It then redirects to the workflow
 * progress page, passing the broker URL as the external URL to open. RecieveAccessToken later
 * receives the tokens, with the workflow id as RequestId. It verifies and saves connection
 * settings for that workflow's instance, then sets the workflow's RedirectToUrl to the success or
 * failure page so the progress polling can finish. EditConnectionSettings fills the form's account
 * name from the saved collection URL.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading.Tasks;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Common.V1;
 using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NLog;
using Web.Common;
using Web.Models;
 using Web.Models.Vsts;
using Web.Services;
using Web.Services.Tfs;
using Web.Services.Tfs.Entities;
using Web.Utils;
using IHttpClientFactory = Web.Services.IHttpClientFactory;

namespace Web.Controllers
{
  /// <summary>
  /// The route with an instanceId segment has Order 1 and is tried before the plain form. The plain
  /// form serves actions such as RecieveAccessToken, which take the instance from the workflow
  /// instead.
  /// </summary>
  [Route("/vsts/{instanceId}/[action]", Order = 1)]
  [Route("/vsts/[action]", Order = 2)]
  [ApiExplorerSettings(IgnoreApi = true)]
  public class VstsController : Controller
  {
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private readonly IConfigurationManager configurationManager;
    private readonly IServerCollectionManager serverCollectionManager;
    private readonly ITfsServersDiscoverer tfsServersDiscoverer;
    private readonly IWorkflowManager workflowManager;
    private IHttpClientFactory httpClientFactory;

    public VstsController(IConfigurationManager configurationManager, IWorkflowManager workflowManager, IServerCollectionManager serverCollectionManager, ITfsServersDiscoverer tfsServersDiscoverer, IHttpClientFactory httpClientFactory)
    {
      this.configurationManager = configurationManager;
      this.workflowManager = workflowManager;
      this.serverCollectionManager = serverCollectionManager;
      this.tfsServersDiscoverer = tfsServersDiscoverer;
      this.httpClientFactory = httpClientFactory;
    }

    [HttpPost]
    [HttpGet]
    public async Task <IActionResult> RecieveAccessToken(OAuthTokenResponseModel tokenResponse)
    {
      // RequestId carries the workflow id that UpdateConnectionSettings put into the broker URL as
      // requestid.
      var workflowId = tokenResponse.RequestId;
      EventLogger.Log("Vsts.RecievedAccessToken", new {workflowId});

      var workflow = workflowManager.GetWorkflow<VstsTokenObtainignWorkflow>(workflowId);

      // A cancelled workflow ends here, before any connection settings are built or saved.
      if (workflow.IsCanceled)
      {
        return View(new FailedVstsAuthenticationModel() {ErrorMessage = "This request was cancelled."});
      }

      var serverManager = serverCollectionManager.GetServerManager(workflow.InstanceId);

      var connectionSettings = new TfsConnectionSettings();
      // The collection URL is AzureDevOpsUrl plus the account name; for account "myorg" it is that
      // base followed by "myorg". GetAccountName reverses this.
      connectionSettings.CollectionUrl = HostSettings.AzureDevOpsUrl + workflow.AccountName;
      connectionSettings.Credentials = new OAuthCredentials() {AccessToken = new ProtectedString(tokenResponse.AccessToken), RefreshToken = new ProtectedString(tokenResponse.RefreshToken)};
      connectionSettings.TokenPermissions = VstsTokenPermissions.BuildReleaseWorkItemPullRequestTeams;

      try
      {
        // Verification runs before SetConnectionSettings, so settings are stored only once
        // verification has not thrown.
        await serverManager.VerifyConnection(connectionSettings);
        await serverManager.SetConnectionSettings(connectionSettings, false);
        Log.Debug("Loading server connection info");
        var serverInfo = await serverManager.GetServerConnectionInfo();

        // Setting RedirectToUrl and saving it through UpdateWorkflow is what WorkflowController
        // treats as completion. This browser window, meanwhile, goes on to AuthorizationComplete.
        workflow.RedirectToUrl = Url.Action("ServerConnectionUpdated", "Home", new {afterUpdateAction = workflow.AfterUpdateAction});
        workflowManager.UpdateWorkflow(workflowId, workflow);

        return RedirectToAction("AuthorizationComplete", new {userName = serverInfo.UserName});
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Cannot connect to Azure DevOps");

        string resolvedUserName = null;
        string resolvedUserId = null;
        string resolvedUserEmail = null;

        // Tries to look up the profile behind the token so the failure page can show who
        // authorized. Errors from this lookup are only logged, so the failure page still renders.
        try
        {
          var userInfo = await GetVstsUserInfo(tokenResponse.AccessToken);
          if (userInfo != null)
          {
            resolvedUserId = userInfo.Value.id;
            resolvedUserName = userInfo.Value.displayName;
            resolvedUserEmail = userInfo.Value.email;
          }
        }
        catch (Exception ex2)
        {
          Log.Warn(ex2, "Cannot resolve VSTS user information");
        }
        
        // The failure path also sets RedirectToUrl, so the waiting progress page stops polling and
        // moves on to HandleFailedVstsConnection for the same instance.
        workflow.RedirectToUrl = Url.Action("HandleFailedVstsConnection", "Vsts", new {instanceId = workflow.InstanceId, collectionUrl = connectionSettings.CollectionUrl});
        workflowManager.UpdateWorkflow(workflowId, workflow);

        // GetBaseException gives the innermost exception, so the page shows the root error message
        // rather than a wrapper's.
        return View(new FailedVstsAuthenticationModel()
        {
          ErrorMessage = ex.GetBaseException().Message, 
          Url = connectionSettings.CollectionUrl,
          ResolvedUserName = resolvedUserName,
          ResolvedUserId = resolvedUserId,
          ResolvedUserEmail = resolvedUserEmail
        });
      }
    }

    public IActionResult AuthorizationComplete(string userName)
    {
      return View(new CompletedVstsAuthenticationModel() {UserName = userName});
    }

    /// <summary>
    /// Sends the user back to the settings form for the same instance.
    /// </summary>
    public IActionResult HandleFailedVstsConnection(Guid instanceId, string collectionUrl)
    {
      return RedirectToAction("EditConnectionSettings", new
      {
        instanceId = instanceId
      });
    }
    
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId, VstsConnectionSettingsModel connectionSettingsModel)
    {
      // An invalid form is shown again with the entered values, and no workflow is registered.
      if (!ModelState.IsValid)
      {
        EventLogger.Log("Vsts.InvalidSettings");
        return View("EditConnectionSettings", connectionSettingsModel);
      }

      try
      {
        var serverManager = serverCollectionManager.GetServerManager(instanceId);

        EventLogger.Log("Vsts.UpdatingSettings");

        var workflow = new VstsTokenObtainignWorkflow();
        workflow.AccountName = connectionSettingsModel.AccountName;
        workflow.InstanceId = serverManager.InstanceId;
        workflow.AfterUpdateAction = connectionSettingsModel.AfterUpdateAction;
        workflow.StatusTitle = "Waiting for authorization...";
        workflow.StatusDetails = "Browser window will be opened.<br/>Please authorize JalriVan app in Azure DevOps there.";
        workflow.CanCancel = true;
        // Cancelling returns to this instance's EditConnectionSettings route.
        workflow.RedirectToUrlOnCancel = $"/vsts/{instanceId}/{nameof(EditConnectionSettings)}";

        // The id returned here links the three steps: it goes to the broker as requestid, to the
        // progress page, and back in the token response.
        var workflowId = workflowManager.RegisterWorkflow(workflow);
        Log.Debug("Starting token request {0}", workflowId);

        // With WebPort 5000 and workflow id 7, for example, this yields OAuthBrokerUrl +
        // "?service=vsts&localport=5000&requestid=7&apiVersion=4".
        string tokenRequestUrl = HostSettings.OAuthBrokerUrl + "?service=vsts" 
                                 + $"&localport={configurationManager.WebPort}"
                                 + $"&requestid={workflowId}"
                                 + $"&apiVersion=4";

        return RedirectToAction(nameof(WorkflowController.ShowProgress), "Workflow", new
        {
          workflowId,
          openExternalUrl = tokenRequestUrl
        });
      }
      catch (Exception ex)
      {
        Log.Warn(ex, "Cannot save settings");
        
        // Earlier model entries are cleared, so the form shows only this connection error.
        ModelState.Clear();
        var message = ex.GetBaseException().Message;
        EventLogger.Log("Vsts.FailedToUpdateSettings", new {message});
        ModelState.AddModelError("ConnectionError", message);
        return View("EditConnectionSettings", connectionSettingsModel);
      }
    }

    /// <summary>
    /// Handles two URL forms. For a host such as "MyOrg.visualstudio.com", the first host label
    /// gives "myorg". For AzureDevOpsUrl + "MyOrg/Project", the first non-empty path segment after
    /// the prefix gives "myorg". Any other URL throws InvalidOperationException.
    /// </summary>
    private string GetAccountName(string collectionUrl)
    {
      var uri = new Uri(collectionUrl);

      if (uri.Host.ToLower().Contains(".visualstudio.com"))
      {
        return uri.Host.Split('.').First().ToLower();
      }

      if (collectionUrl.StartsWith(HostSettings.AzureDevOpsUrl, StringComparison.OrdinalIgnoreCase))
      {
        return collectionUrl.Substring(HostSettings.AzureDevOpsUrl.Length).Split('/', StringSplitOptions.RemoveEmptyEntries).First().ToLower();
      }

      throw new InvalidOperationException("Not an Azure DevOps account: " + uri);
    }
    
    public IActionResult EditConnectionSettings(Guid instanceId, string afterUpdateAction)
    {
      var serverManager = serverCollectionManager.GetServerManager(instanceId);

      EventLogger.Log("Vsts.EditConnectionSettings");

      // With no saved settings the cast yields null, and the form's account name stays empty.
      var connectionSettings = (TfsConnectionSettings) serverManager.GetConnectionSettings();

      var connectionSettingsModel = new VstsConnectionSettingsModel();
      connectionSettingsModel.InstanceId = instanceId;
      connectionSettingsModel.AfterUpdateAction = afterUpdateAction;

      if (connectionSettings != null)
      {
        connectionSettingsModel.AccountName = GetAccountName(connectionSettings.CollectionUrl);
      }

      return View(connectionSettingsModel);
    }

    /// <summary>
    /// Returns null only when the profile body deserializes to null. A non-success status throws
    /// from EnsureSuccessStatusCode, and RecieveAccessToken catches that.
    /// </summary>
    private async Task<(string id, string displayName, string email)?> GetVstsUserInfo(string accessToken)
    {
      var httpClientHandler = httpClientFactory.CreateHandler();
      var httpClient = httpClientFactory.CreateClient(httpClientHandler);

      httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
      httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

      var response = await httpClient.GetAsync(HostSettings.VstsProfileUrl);
      response.EnsureSuccessStatusCode();
      string responseString = await response.Content.ReadAsStringAsync();
      var user = JsonConvert.DeserializeObject<UserDto>(responseString);

      if (user == null)
      {
        return null;
      }

      return (user.Id, user.DisplayName, user.Email);
    }
  }
}
