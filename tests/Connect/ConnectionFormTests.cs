using Jalrivan.Entities.Connector.V1;
using Jalrivan.Tests.Web;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Web.Common;
using Web.Controllers;
using Web.Models.Tfs;
using Web.Models.Vsts;
using Web.Models.Workflow;
using Web.Services;
using Web.Services.Builds;
using Web.Services.Demo;
using Web.Services.Tfs;
using Xunit;

namespace Jalrivan.Tests.Connect;

public class ConnectionFormTests
{
    [Fact]
    public async Task TheProgressPageIsToldCompletedOnceTheWorkflowHasItsRedirect()
    {
        var workflows = new WorkflowManager();
        var workflowId = workflows.RegisterWorkflow(new WebTaskWorkflow { RedirectToUrl = "/" });

        var reply = (JsonResult)await new WorkflowController(workflows).WaitForCompletion(workflowId);

        Assert.True((bool)JObject.FromObject(reply.Value)["completed"]);
    }

    [Fact]
    public async Task AnAzureDevOpsSaveOpensTheBrokerSignInThroughTheProgressPage()
    {
        var host = new TestModules();
        var module = host.Modules.AddServer("vsts");
        var workflows = new WorkflowManager();
        var controller = new VstsController(host.Configuration, workflows, host.Modules, new TfsServersDiscoverer(), null);

        var redirect = (RedirectToActionResult)await controller.UpdateConnectionSettings(module.InstanceId,
            new VstsConnectionSettingsModel { AccountName = "fabrikam", AfterUpdateAction = "CreateDashboard" });

        Assert.Equal(("Workflow", "ShowProgress"), (redirect.ControllerName, redirect.ActionName));
        var workflowId = (int)redirect.RouteValues["workflowId"];
        var brokerUrl = (string)redirect.RouteValues["openExternalUrl"];
        Assert.Equal($"{HostSettings.OAuthBrokerUrl}?service=vsts&localport=5010&requestid={workflowId}&apiVersion=4", brokerUrl);
        var workflow = workflows.GetWorkflow<VstsTokenObtainignWorkflow>(workflowId);
        Assert.Equal(("fabrikam", module.InstanceId, "CreateDashboard"), (workflow.AccountName, workflow.InstanceId, workflow.AfterUpdateAction));

        var page = (ViewResult)new WorkflowController(workflows).ShowProgress(workflowId, brokerUrl);
        Assert.Equal(brokerUrl, ((WorkflowStatusModel)page.Model).OpenExternalUrl);
    }

    [Fact]
    public async Task ATfsSaveTheServerRefusesShowsTheFormAgainWithTheAdaptersMessage()
    {
        var host = new TestModules(adapters: new RefusingAdapters());
        var module = host.Modules.AddServer("tfs");
        var controller = new TfsController(host.Configuration, new WorkflowManager(), host.Modules, new TfsServersDiscoverer(), null);

        var page = (ViewResult)await controller.UpdateConnectionSettings(module.InstanceId, new TfsConnectionSettingsModel
        {
            Url = "nohost:8080/tfs/DefaultCollection",
            CredentialsType = CredentialsType.Password,
            Username = "me",
            Password = "secret",
        });

        Assert.Equal("EditConnectionSettings", page.ViewName);
        Assert.Equal("http://nohost:8080/tfs/DefaultCollection", ((TfsConnectionSettingsModel)page.Model).Url);
        Assert.Equal("No such host is known. (nohost:8080)", Assert.Single(controller.ModelState["ConnectionError"].Errors).ErrorMessage);
        Assert.Null(module.GetConnectionSettings());
    }

    private class RefusingAdapters : IServerAdapterFactory
    {
        public IServerAdapter CreateAdapter(string type, string loggingInstanceId) => new RefusingAdapter(loggingInstanceId);

        private class RefusingAdapter(string id) : DemoAdapter(id)
        {
            public override Task VerifyConnectionSettings(TfsConnectionSettings settings) =>
                throw new HttpRequestException($"No such host is known. ({new Uri(settings.CollectionUrl).Authority})");
        }
    }
}
