/*
 * Drives the progress page for a web task workflow. ShowProgress redirects straight to the
 * workflow's RedirectToUrl once one is set, and otherwise renders a status view. WaitForCompletion
 * lets the page poll until that URL appears. A workflow counts as complete here only when
 * RedirectToUrl is non-empty.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Web.Models.Workflow;
using Web.Services;

namespace Web.Controllers.Api
{
    /// <summary>
    /// Hidden from API description because these actions render a view or poll rather than serve as
    /// part of the JSON API. Order 1 leaves links to the "Workflow" actions to the /Workflow routes.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("/api/[controller]/[action]", Order = 1)]
    [ResponseCache(NoStore = true)]
    public class WorkflowController : Controller
    {
        private readonly IWorkflowManager workflowManager;

        public WorkflowController(IWorkflowManager workflowManager)
        {
            this.workflowManager = workflowManager;
        }
        
        /// <summary>
        /// The openExternalUrl value is not used for the redirect; it is only passed through to the
        /// view model.
        /// </summary>
        public IActionResult ShowProgress(int workflowId, string openExternalUrl = null)
        {
            var workflow = this.workflowManager.GetWorkflow<WebTaskWorkflow>(workflowId);
            if (!string.IsNullOrEmpty(workflow.RedirectToUrl))
            {
                return this.Redirect(workflow.RedirectToUrl);
            }

            return this.View(
                new WorkflowStatusModel
                {
                    Workflow = workflow,
                    WorkflowId = workflowId,
                    OpenExternalUrl = openExternalUrl
                });
        }

        public async Task<IActionResult> WaitForCompletion(int workflowId)
        {
            var completed = false;
            // Checks up to 30 times with a one-second delay between checks, so a request waits
            // about 30 seconds at most before answering.
            for (var i = 0; i < 30; i++)
            {
                var workflow = this.workflowManager.GetWorkflow<WebTaskWorkflow>(workflowId);
                if (!string.IsNullOrEmpty(workflow.RedirectToUrl))
                {
                    completed = true;
                    break;
                }

                // Task.Delay frees the request thread while waiting, unlike a blocking sleep.
                await Task.Delay(1000);
            }

            // The response is {"completed": true} when a redirect URL appeared and {"completed":
            // false} on timeout, so the caller can simply poll again.
            return this.Json(new {completed});
        }
    }
}
