/*
 * Connects a Travis CI instance through a GitHub OAuth round trip tracked by a registered
 * workflow. UpdateConnectionSettings registers a GithubTokenObtainignWorkflow and builds an OAuth
 * broker URL carrying the workflow id and the local web port. It then sends the browser to the
 * Workflow progress page along with that URL to open. RecieveAccessToken takes the GitHub token
 * together with the request id, reads the GitHub user, exchanges the token for a Travis token,
 * then verifies and saves the settings. It records in the workflow which page comes next:
 * ServerConnectionUpdated on success, or HandleFailedTravisConnection, which leads back to the
 * edit form.
 */
using System;
using System.Threading.Tasks;
using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.Mvc;
using Web.Common;
using Web.Models;
using Web.Models.Travis;
using Web.Utils;
using Web.Services;
using Web.Services.Github;
using Web.Services.Travis;
using Octokit;
using NLog;
using IHttpClientFactory = Web.Services.IHttpClientFactory;
using Action = System.Action;

namespace Web.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("/travis/{instanceId}/[action]", Order = 1)]
    [Route("/travis/[action]", Order = 2)]
    public class TravisController : Controller
    {
        private readonly IConfigurationManager configurationManager;
        private readonly IServerCollectionManager serverCollectionManager;
        private readonly IWorkflowManager workflowManager;
        private readonly IHttpClientFactory httpClientFactory;

        public TravisController(IConfigurationManager configurationManager,
                                IWorkflowManager workflowManager,
                                IServerCollectionManager serverCollectionManager,
                                IHttpClientFactory httpClientFactory)
        {
            this.configurationManager = configurationManager;
            this.workflowManager = workflowManager;
            this.serverCollectionManager = serverCollectionManager;
            this.httpClientFactory = httpClientFactory;
        }

        [HttpPost]
        [HttpGet]
        public async Task<IActionResult> RecieveAccessToken(OAuthTokenResponseModel tokenResponse)
        {
            // RequestId is used as the id of the workflow registered in UpdateConnectionSettings.
            // The lookup happens before the try block, so an exception from it does not produce
            // the failure view below.
            int workflowId = tokenResponse.RequestId;
            EventLogger.Log("Travis.RecievedAccessToken", new { workflowId });

            GithubTokenObtainignWorkflow workflow =
                workflowManager.GetWorkflow<GithubTokenObtainignWorkflow>(workflowId);
            try
            {
                // A cancelled workflow gets an error view without touching the server manager or
                // the workflow's redirect target.
                if (workflow.IsCanceled)
                {
                    return View(new FailedTravisAuthenticationModel { ErrorMessage = "This request was cancelled." });
                }

                IServerManager serverManager = serverCollectionManager.GetServerManager(workflow.InstanceId);
                TravisConnectionSettings connectionSettings = new TravisConnectionSettings();
                connectionSettings.ServerType = workflow.ServerType;
                // The same GitHub access token is used three ways: stored as GithubToken, passed
                // to GithubAdapter to read the user, and exchanged for a Travis token.
                connectionSettings.GithubToken = new TokenCredentials(tokenResponse.AccessToken);

                Log.Debug("Getting github user");
                // A temporary adapter pointed at HostSettings.GithubApiUrl, used here to read the
                // login and email of the token's owner.
                GithubAdapter githubAdapter = new GithubAdapter(configurationManager, "travis-connector", httpClientFactory);
                githubAdapter.SetConnectionSettings(new Jalrivan.Entities.Connector.V1.GithubConnectionSettings()
                {
                    ServerUrl = HostSettings.GithubApiUrl,
                    Credentials = new TokenCredentials(tokenResponse.AccessToken)
                });

                User githubUser = await githubAdapter.GetCurrentGithubUser();
                connectionSettings.LoginName = githubUser.Login;
                connectionSettings.Email = githubUser.Email;

                Log.Debug("Getting Travis token");
                TravisAdapter adapter = new TravisAdapter(configurationManager, "temp", httpClientFactory);
                // The server type chosen in the form travels in the workflow, so the Travis token
                // is requested for that type.
                string travisToken = await adapter.GetTravisAuthenticationToken(workflow.ServerType, tokenResponse.AccessToken);
                connectionSettings.TravisToken = new TokenCredentials(travisToken);
                Log.Debug("Travis token received");

                // Settings are saved only after VerifyConnection returns. If it throws, nothing is
                // stored and the catch block takes over.
                await serverManager.VerifyConnection(connectionSettings);

                await serverManager.SetConnectionSettings(connectionSettings);
                // The workflow is updated with the ServerConnectionUpdated target, carrying
                // afterUpdateAction, so whatever reads the workflow can move on. This response
                // itself only shows AuthorizationComplete.
                workflow.RedirectToUrl = Url.Action(
                    "ServerConnectionUpdated",
                    "Home",
                    new
                    {
                        afterUpdateAction = workflow.AfterUpdateAction
                    });
                workflowManager.UpdateWorkflow(workflowId, workflow);

                return RedirectToAction("AuthorizationComplete");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot connect to Travis");
                // On failure the workflow points at HandleFailedTravisConnection with the instance
                // id, and the error view shows the innermost exception's message.
                workflow.RedirectToUrl = Url.Action(
                    "HandleFailedTravisConnection",
                    "Travis",
                    new { workflow.InstanceId });
                workflowManager.UpdateWorkflow(workflowId, workflow);

                return View(new FailedTravisAuthenticationModel
                {
                    ErrorMessage = ex.GetBaseException().Message
                });
            }
        }

        public IActionResult AuthorizationComplete()
        {
            return View();
        }

        public IActionResult HandleFailedTravisConnection(Guid instanceId)
        {
            // Redirects within this controller, so instanceId fills the first route's path
            // segment, giving /travis/{instanceId}/EditConnectionSettings.
            return RedirectToAction(
                    "EditConnectionSettings",
                    new { instanceId });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateConnectionSettings(
            Guid instanceId,
            TravisConnectionSettingsModel connectionSettingsModel)
        {
            try
            {
                IServerManager serverManager = serverCollectionManager.GetServerManager(instanceId);

                EventLogger.Log("Travis.UpdatingSettings", new { connectionSettingsModel.ServerType });

                // create pending workflow
                var workflow = new GithubTokenObtainignWorkflow
                {
                    InstanceId = serverManager.InstanceId,
                    AfterUpdateAction = connectionSettingsModel.AfterUpdateAction,
                    StatusTitle = "Waiting for authorization...",
                    StatusDetails = "Browser window will be opened. Please authorize JalriVan app in Github to connect to your Travis CI account.",
                    CanCancel = true,
                    RedirectToUrlOnCancel = $@"/travis/{instanceId}/{"EditConnectionSettings"}",
                    ServerType = connectionSettingsModel.ServerType
                };
                // Registering returns the id that is sent below as requestid and is read back as
                // tokenResponse.RequestId in RecieveAccessToken. The cancel target stored above,
                // /travis/{instanceId}/EditConnectionSettings, matches this controller's first
                // route.
                int workflowId = workflowManager.RegisterWorkflow(workflow);

                // Pro asks for the "travis:pro" service; every other server type uses
                // "travis".
                string serviceName = connectionSettingsModel.ServerType == TravisServerType.Pro
                    ? "travis:pro"
                    : "travis";

                Log.Debug("Starting token request {0}. Service name: {1}", workflowId, serviceName);
                // Example: for a Pro server, workflow 7 and web port 5000, the URL ends with
                // ?service=travis:pro&localport=5000&requestid=7&apiVersion=2.
                string requestUrl = HostSettings.OAuthBrokerUrl + "?" +
                                    $"service={serviceName}" +
                                    $"&localport={configurationManager.WebPort}" +
                                    $"&requestid={workflowId}" +
                                    $"&apiVersion=2";
                // No connection is made at this point. The progress page gets the workflow id and
                // the external URL to open, and settings are saved only in RecieveAccessToken.
                return RedirectToAction(
                    "ShowProgress",
                    "Workflow",
                    new
                    {
                        workflowId,
                        openExternalUrl = requestUrl
                    });
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Cannot save settings");
                ModelState.Clear();

                string message = ex.GetBaseException().Message;
                EventLogger.Log("Travis.FailedToUpdateSettings", new { Error = message });
                ModelState.AddModelError("ConnectionError", message);
                return View("EditConnectionSettings", connectionSettingsModel);
            }
        }

        public IActionResult EditConnectionSettings(Guid instanceId, string afterUpdateAction)
        {
            IServerManager serverManager = serverCollectionManager.GetServerManager(instanceId);

            EventLogger.Log("Travis.EditConnectionSettings");

            // Only the server type is restored into the form; the tokens are not put into the
            // model. With no saved settings, the model keeps its default server type.
            TravisConnectionSettings connectionSettings = (TravisConnectionSettings)serverManager.GetConnectionSettings();
            TravisConnectionSettingsModel model = new TravisConnectionSettingsModel();
            model.InstanceId = instanceId;
            model.AfterUpdateAction = afterUpdateAction;

            if (connectionSettings != null)
            {
                model.ServerType = connectionSettings.ServerType;
            }
            return View(model);
        }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    }
}
