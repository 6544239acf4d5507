using Web.Services;

namespace Web.Models.Vsts
{
    /// <summary>
    /// Workflow state for getting an Azure DevOps token for a module. Clone is shallow.
    /// </summary>
    public class VstsTokenObtainignWorkflow : WebTaskWorkflow
    {
        public string AccountName { get; set; }

        public Guid InstanceId { get; set; }

        public string AfterUpdateAction { get; set; }
    }
}
