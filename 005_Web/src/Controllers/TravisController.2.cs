using Microsoft.AspNetCore.Mvc;
using NLog;
using System;
using System.Threading.Tasks;
using Web.Common;
using Web.Models;
using Web.Models.Travis;
using Web.Services;
using Web.Services.Github;
using Web.Services.Travis;
using Web.Utils;
namespace Web.Controllers
{
    [Route("/travis/{instanceId}/[action]", Order = 1)]
    [Route("/travis/[action]", Order = 2)]
    public class TravisController : Controller
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;
        private readonly IWorkflowManager workflowManager;
        private readonly IServerCollectionManager serverCollectionManager;
        private readonly IHttpClientFactory httpClientFactory;

        public TravisController(IConfigurationManager configurationManager, IWorkflowManager workflowManager,
            IServerCollectionManager serverCollectionManager, IHttpClientFactory httpClientFactory)
        {
            this.configurationManager = configurationManager;
            this.workflowManager = workflowManager;
            this.serverCollectionManager = serverCollectionManager;
            this.httpClientFactory = httpClientFactory;
        }

        [HttpPost, HttpGet]
        public async Task<IActionResult> RecieveAccessToken(OAuthTokenResponseModel tokenResponse)
        {
            int workflowId = tokenResponse.RequestId;

            EventLogger.Log("Travis.RecievedAccessToken",
                new { workflowId });

            GithubTokenObtainignWorkflow workflow = this.workflowManager.GetWorkflow<GithubTokenObtainignWorkflow>(workflowId);

            try
            {
                if (workflow.IsCanceled)
                {
                    return View(new FailedTravisAuthenticationModel()
                    {
                        ErrorMessage = "This request was cancelled.",
                    });
                }

                IServerManager serverManager = this.serverCollectionManager.GetServerManager(workflow.InstanceId);

                TravisConnectionSettings connectionSettings = new TravisConnectionSettings();
                connectionSettings.ServerType = workflow.ServerType;
                connectionSettings.GithubToken = new TokenCredentials(tokenResponse.AccessToken);

                Log.Debug("Getting github user");
                GithubAdapter githubAdapter = new GithubAdapter(this.configurationManager, this.httpClientFactory);
                githubAdapter.SetAuthToken(tokenResponse.AccessToken);
                GithubUser user = await githubAdapter.GetCurrentUser();
                connectionSettings.LoginName = user.LoginName;
                connectionSettings.Email = user.Email;

                Log.Debug("Getting Travis token");
                TravisAdapter travisAdapter = new TravisAdapter(this.configurationManager, @"temp", this.httpClientFactory);
                string travisToken = await travisAdapter.GetTravisAuthenticationToken(workflow.ServerType, tokenResponse.AccessToken);
                connectionSettings.TravisToken = new TokenCredentials(travisToken);
                Log.Debug("Travis token received");

                await serverManager.VerifyConnection(connectionSettings);
                await serverManager.SetConnectionSettings(connectionSettings);

                workflow.RedirectToUrl = this.Url.Action(nameof(ServersController.EditBuildSettings), @"Servers", new { instanceId = workflow.InstanceId });
                this.workflowManager.UpdateWorkflow(workflowId, workflow);
                return RedirectToAction("AuthorizationComplete");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot connect to Travis");

                workflow.RedirectToUrl = this.Url.Action(
                    nameof(TravisController.HandleFailedTravisConnection),
                    @"Travis",
                    new { instanceId = workflow.InstanceId });
                this.workflowManager.UpdateWorkflow(workflowId, workflow);

                return View(new FailedTravisAuthenticationModel()
                {
                    ErrorMessage = ex.GetBaseException().Message,
                });
            }
        }

        public IActionResult AuthorizationComplete()
        {
            return View();
        }

        public IActionResult HandleFailedTravisConnection(Guid instanceId)
        {
            return RedirectToAction(nameof(TravisController.EditConnectionSettings), new { instanceId });
        }

        [HttpPost]
        public async Task<IActionResult> UpdateConnectionSettings(Guid instanceId, TravisConnectionSettingsModel connectionSettingsModel)
        {
            try
            {
                IServerManager serverManager = this.serverCollectionManager.GetServerManager(instanceId);

                EventLogger.Log("Travis.UpdatingSettings",
                    new { serverType = connectionSettingsModel.ServerType });

                GithubTokenObtainignWorkflow workflow = new GithubTokenObtainignWorkflow();
                workflow.InstanceId = serverManager.InstanceId;
                workflow.StatusTitle = "Waiting for authorization...";
                workflow.StatusDetails = @"Browser window will be opened. Please authorize JalriVan app in Github to connect to your Travis CI account.";
                workflow.CanCancel = true;
                workflow.RedirectToUrlOnCancel = $"/travis/{instanceId}/{nameof(TravisController.EditConnectionSettings)}";
                workflow.ServerType = connectionSettingsModel.ServerType;

                int requestId = this.workflowManager.RegisterWorkflow(workflow);

                string wfName = connectionSettingsModel.ServerType == TravisServerType.Pro ? "travis:pro" : "travis";
                Log.Debug("Starting token request {0}. Service name: {1}", requestId, wfName);
                string url = @"https://oauth-broker.example/api/oauth/RequestAuthorization?service=" + wfName + $"&localport={this.configurationManager.WebPort}" +
                    $"&requestid={requestId}&apiVersion=2";
                return RedirectToAction(nameof(WorkflowController.ShowProgress), @"Workflow",
                    new { requestId, destinationUrl = url, });
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Cannot save settings");
                this.ModelState.Clear();
                string errorMessage = ex.GetBaseException().Message;
                EventLogger.Log("Travis.FailedToUpdateSettings",
                    new { errorMessage });
                this.ModelState.AddModelError("ConnectionError", errorMessage);
                return View(nameof(this.EditConnectionSettings), connectionSettingsModel);
            }
        }

        public IActionResult EditConnectionSettings(Guid instanceId)
        {
            IServerManager serverManager = this.serverCollectionManager.GetServerManager(instanceId);
            EventLogger.Log("Travis.EditConnectionSettings", null);
            TravisConnectionSettings settings = (TravisConnectionSettings)serverManager.GetConnectionSettings();
            var connectionSettingsModel = new TravisConnectionSettingsModel();

            if (settings != null)
            {
                connectionSettingsModel.ServerType = settings.ServerType;
            }

            return View(connectionSettingsModel);
        }
    }
}
