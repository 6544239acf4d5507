using System;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualStudio.Services.WebApi;
using Web.Models;
using Web.Services;
using Web.Common;
using Web.Models.Workflow;
using Microsoft.Extensions.Configuration;

namespace Web.Controllers
{
    /// <summary>
    /// Progress and polling responses must not be cached, or a finished workflow could keep showing
    /// as pending.
    /// </summary>
    [ResponseCache(NoStore = true)]
    public class WorkflowController : Controller
    {
        private readonly IConfigurationManager configurationManager;
        private readonly IWorkflowManager workflowManager;

        public WorkflowController(IConfigurationManager configurationManager, IWorkflowManager workflowManager)
        {
            this.configurationManager = configurationManager;
            this.workflowManager = workflowManager;
        }
        public IActionResult ShowProgress(int workflowId, string openExternalUrl = null)
        {
            var workflow = workflowManager.GetWorkflow<WebTaskWorkflow>(workflowId);
            // A workflow that already has a redirect target is finished, so revisiting the
            // progress page jumps straight to the result.
            if (!string.IsNullOrEmpty(workflow.RedirectToUrl))
            {
                return Redirect(workflow.RedirectToUrl);
            }

            var workflowModel = new WorkflowStatusModel { Workflow = workflow, WorkflowId = workflowId, OpenExternalUrl = openExternalUrl };
            return View(workflowModel);


        }

        /// <summary>
        /// Long-poll: checks once per second for up to 30 tries, about 30 seconds, then returns
        /// completed=false so the client can poll again.
        /// </summary>
        public async Task<IActionResult> WaitForCompletion(int workflowId)
        {
            var completed = false;
            for (int i = 0; i < 30; i++)
            {
                var workflow = workflowManager.GetWorkflow<WebTaskWorkflow>(workflowId);
                // A non-empty RedirectToUrl is the only completion signal; cancellation alone does
                // not end the wait.
                if (!string.IsNullOrEmpty(workflow.RedirectToUrl))
                {
                    completed = true;
                    break;
                }
                await Task.Delay(1000);
            }
            return Json(new { completed = completed });
        }
    }
}
