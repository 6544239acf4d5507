/*
 * Shows and polls the progress of a registered workflow, which counts as finished once its
 * RedirectToUrl is non-empty. ShowProgress redirects straight there if it is set, and otherwise
 * renders the status view with the optional external URL. WaitForCompletion checks the same
 * condition and reports the result as {completed}.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Web.Models.Workflow;
using Web.Services;

namespace Web.Controllers
{
  [ResponseCache(NoStore = true)]
  [Route("[controller]/[action]")]
  [ApiExplorerSettings(IgnoreApi = true)]
  public class WorkflowController : Controller
  {
    private readonly IWorkflowManager workflowManager;

    public WorkflowController(IWorkflowManager workflowManager)
    {
      this.workflowManager = workflowManager;
    }

    public IActionResult ShowProgress(int workflowId, string openExternalUrl = null)
    {
      var workflow = workflowManager.GetWorkflow<WebTaskWorkflow>(workflowId);

      if (!string.IsNullOrEmpty(workflow.RedirectToUrl))
      {
        return Redirect(workflow.RedirectToUrl);
      }

      return View(new WorkflowStatusModel {Workflow = workflow, WorkflowId = workflowId, OpenExternalUrl = openExternalUrl});
    }

    public async Task<IActionResult> WaitForCompletion(int workflowId)
    {
      var isCompleted = false;

      // Checks once per second, up to 30 times (about 30 seconds). If RedirectToUrl is still empty
      // after that, it reports completed = false.
      for (int i = 0; i < 30; i++)
      {
        var workflow = workflowManager.GetWorkflow<WebTaskWorkflow>(workflowId);

        if (!string.IsNullOrEmpty(workflow.RedirectToUrl))
        {
          isCompleted = true;
          break;
        }

        await Task.Delay(1000);
      }

      return Json(new {completed = isCompleted});
    }
  }
}
