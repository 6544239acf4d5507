namespace Web.Services
{
    /// <summary>
    /// Workflow manager is responsible for keeping active workflows. Since some background tasks might create workflows that need be rescheduled,
    /// each workflow should register itself during creatation in the manager.
    /// </summary>
    public interface IWorkflowManager
    {
        /// <summary>
        /// T must match the type that was registered under this id.
        /// </summary>
        T GetWorkflow<T>(int id) where T : IWorkflow;

        /// <summary>
        /// The returned id is the handle used by GetWorkflow, UpdateWorkflow and DeleteWorkflow.
        /// </summary>
        int RegisterWorkflow(IWorkflow workflow);

        void UpdateWorkflow(int id, IWorkflow workflow);

        void DeleteWorkflow(int id);
    }
}
