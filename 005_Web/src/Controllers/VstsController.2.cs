using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Jalrivan.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualStudio.Services.WebApi;
using NLog;
using Web.Common;
using Web.Models;
using Web.Models.Vsts;
using Web.Services;
using Web.Services.Tfs;
using Web.Utils;
using Web.Controllers;
using Microsoft.Extensions.Primitives;

namespace Web.Controllers
{
    /// <summary>
    /// The instance-specific route takes precedence; the plain route serves the external callback,
    /// which carries no instance id.
    /// </summary>
    [Route("/vsts/{instanceId}/[action]", Order = 1)]
    [Route("/vsts/[action]", Order = 2)]
    public class VstsController : Controller
    {
        private const string _AuthUrl = "https://auth-service.example/api/oauth/RequestAuthorization?service=vsts";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;
        private readonly IWorkflowManager workflowManager;
        private readonly IServerCollectionManager serverCollectionManager;
        private readonly ITfsServersDiscoverer tfsServersDiscoverer;
        private readonly IHttpClientFactory httpClientFactory;

        public VstsController(IConfigurationManager configurationManager, IWorkflowManager workflowManager, IServerCollectionManager serverCollectionManager, ITfsServersDiscoverer tfsServersDiscoverer, IHttpClientFactory httpClientFactory)
        {
            this.configurationManager = configurationManager;
            this.workflowManager = workflowManager;
            this.serverCollectionManager = serverCollectionManager;
            this.tfsServersDiscoverer = tfsServersDiscoverer;
            this.httpClientFactory = httpClientFactory;

        }

        [HttpGet]
        [HttpPost]
        public async Task<IActionResult> RecieveAccessToken(OAuthTokenResponseModel tokenResponse)
        {
            var workflowId = tokenResponse.RequestId;
            EventLogger.Log("Vsts.RecievedAccessToken", new { workflowId = workflowId });

            var workflow = workflowManager.GetWorkflow<VstsTokenObtainignWorkflow>(workflowId);
            // A cancelled workflow is left untouched; its tokens are neither verified nor saved.
            if (workflow.IsCanceled)
            {
                return View(new FailedVstsAuthenticationModel() { ErrorMessage = "This request was cancelled." });
            }

            var serverManager = serverCollectionManager.GetServerManager(workflow.InstanceId);
            var connectionSettings = new TfsConnectionSettings();
            connectionSettings.CollectionUrl = GetCollectionUrl(workflow.AccountName);
            connectionSettings.Credentials = new OAuthCredentials { AccessToken = new ProtectedString(tokenResponse.AccessToken), RefreshToken = new ProtectedString(tokenResponse.RefreshToken) };
            connectionSettings.TokenPermissions = VstsTokenPermissions.BuildReleaseWorkItemPullRequestTeams;

            try
            {
                // Verify before saving so that tokens that cannot connect never replace the stored
                // settings.
                await serverManager.VerifyConnection(connectionSettings);
                await serverManager.SetConnectionSettings(connectionSettings);
                Log.Debug("Loading server connection info");
                var serverConnection = await serverManager.GetServerConnectionInfo();
                // Setting RedirectToUrl is what marks the workflow finished; the polling progress
                // page redirects there once it sees a non-empty value.
                workflow.RedirectToUrl = Url.Action("EditBuildSettings", "Servers", new { instanceId = workflow.InstanceId });
                // Update only after the URL is set, so a poller never sees a half-finished
                // workflow.
                workflowManager.UpdateWorkflow(workflowId, workflow);
                return RedirectToAction("AuthorizationComplete", new { userName = serverConnection.UserName });

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot connect to Azure DevOps");

                // On failure the workflow still gets a redirect, so the progress page stops
                // waiting and sends the user back to edit settings.
                workflow.RedirectToUrl = Url.Action("HandleFailedVstsConnection", "Vsts", new { instanceId = workflow.InstanceId, collectionUrl = connectionSettings.CollectionUrl });
                workflowManager.UpdateWorkflow(workflowId, workflow);
                return View(new FailedVstsAuthenticationModel() { ErrorMessage = ex.GetBaseException().Message, Url = connectionSettings.CollectionUrl });
            }
        }



        public IActionResult AuthorizationComplete(string userName)
        {
            return View(new CompletedVstsAuthenticationModel() { UserName = userName });
        }

        public IActionResult HandleFailedVstsConnection(Guid instanceId, string collectionUrl)
        {
            // collectionUrl is accepted from the route but not passed on.
            return RedirectToAction("EditConnectionSettings", new { instanceId = instanceId });
        }

        [HttpPost]
        public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId, VstsConnectionSettingsModel connectionSettingsModel)
        {
            if (!this.ModelState.IsValid)
            {
                EventLogger.Log("Vsts.InvalidSettings");
                return View("EditConnectionSettings", connectionSettingsModel);
            }

            try
            {
                var serverManager = serverCollectionManager.GetServerManager(instanceId);
                EventLogger.Log("Vsts.UpdatingSettings");
                // Called only for its validation: an unusable account name throws here and is
                // shown as a model error before any workflow is registered.
                GetCollectionUrl(connectionSettingsModel.AccountName);
                var workflow = new VstsTokenObtainignWorkflow();
                workflow.AccountName = connectionSettingsModel.AccountName;
                workflow.InstanceId = serverManager.InstanceId;
                workflow.StatusTitle = "Waiting for authorization...";
                workflow.StatusDetails = "Browser window will be opened.<br/>Please authorize JalriVan app in Azure DevOps there.";
                workflow.CanCancel = true;
                // Cancel returns to the edit page for this same instance.
                workflow.RedirectToUrlOnCancel = string.Format("/vsts/{0}/{1}", instanceId, nameof(EditConnectionSettings));

                var workflowId = workflowManager.RegisterWorkflow(workflow);
                Log.Debug("Starting token request {0}", workflowId);
                // The sign-in service calls back to this local port with the workflow id as
                // requestid, which RecieveAccessToken reads as tokenResponse.RequestId.
                var url = _AuthUrl + $"&localport={configurationManager.WebPort}&requestid={workflowId}&apiVersion=4";

                return RedirectToAction("ShowProgress", "Workflow", new { workflowId = workflowId, openExternalUrl = url });

            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Cannot save settings");
                this.ModelState.Clear();
                var errorMessage = ex.GetBaseException().Message;
                EventLogger.Log("Vsts.FailedToUpdateSettings", new { errorMessage = errorMessage });
                this.ModelState.AddModelError("ConnectionError", errorMessage);
                return View("EditConnectionSettings", connectionSettingsModel);
            }

        }

        private static string GetCollectionUrl(string accountName)
        {
            var collectionUrl = $"https://{accountName}.visualstudio.com";
            if (!Uri.TryCreate(collectionUrl, UriKind.Absolute, out var uri)
                || !string.Equals(uri.Host, accountName + ".visualstudio.com", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Not an Azure DevOps account: " + accountName);
            }

            return collectionUrl;
        }

        private string GetAccountName(string collectionUrl)
        {
            var url = new Uri(collectionUrl);

            if (!url.Host.ToLower().Contains(".visualstudio.com"))
            {
                throw new InvalidOperationException("Not an Azure DevOps account: " + url);
            }

            var accountName = url.Host.Split('.').First().ToLower();
            return accountName;

        }

        public IActionResult EditConnectionSettings(Guid instanceId)
        {
            var serverManager = serverCollectionManager.GetServerManager(instanceId);
            EventLogger.Log("Vsts.EditConnectionSettings");
            // Stored settings for this instance are expected to be TfsConnectionSettings; null
            // means none are saved yet and the form starts empty.
            var connection = (TfsConnectionSettings)serverManager.GetConnectionSettings();
            var connectionSettings = new VstsConnectionSettingsModel();
            if (connection != null)
            {
                connectionSettings.AccountName = GetAccountName(connection.CollectionUrl);
            }

            return View(connectionSettings);
        }
    }
}
