/*
 * Stores workflows under integer ids that start at 1 and grow by one per registration; ids are not
 * reused after deletion. Each store and read uses a clone under a lock on the dictionary, so a
 * caller's object stays separate from the stored one. Getting an unknown id throws
 * KeyNotFoundException, and deleting one does nothing.
 */
using System.Collections.Generic;

namespace Web.Services
{
    public class WorkflowManager : IWorkflowManager
    {
        public T GetWorkflow<T>(int id) where T : IWorkflow
        {
            lock (workflows)
            {
                // The cast throws InvalidCastException if the stored workflow is not a T.
                return (T)workflows[id].Clone();
            }
        }

        private int nextWorkflowIndex = 1;
        private readonly Dictionary<int, IWorkflow> workflows = new Dictionary<int, IWorkflow>();

        public int RegisterWorkflow(IWorkflow workflow)
        {
            lock (workflows)
            {
                var id = nextWorkflowIndex;
                workflows.Add(id, workflow.Clone());
                nextWorkflowIndex++;
                return id;
            }
        }

        public void UpdateWorkflow(int id, IWorkflow workflow)
        {
            lock (workflows)
            {
                // An unknown id is added rather than rejected.
                workflows[id] = workflow.Clone();
            }
        }

        public void DeleteWorkflow(int id)
        {
            lock (workflows)
            {
                workflows.Remove(id);
            }
        }
    }
}
