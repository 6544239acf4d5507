using Web.Services;

namespace Web.Models.Workflow
{
    /// <summary>
    /// OpenExternalUrl, when set, is opened by the progress page in a new browser window.
    /// </summary>
    public class WorkflowStatusModel
    {
        public WebTaskWorkflow Workflow { get; set; }

        public int WorkflowId { get; set; }

        public string OpenExternalUrl { get; set; }
    }
}
