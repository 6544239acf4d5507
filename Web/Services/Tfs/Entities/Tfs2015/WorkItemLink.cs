/*
 * A link between two work item references, either of which may be absent.
 */
using System.Collections.Generic;

namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class WorkItemLink
    {
        public WorkItemRef Source { get; set; }
        public WorkItemRef Target { get; set; }

        /// <summary>
        /// Yields the Source id, then the Target id, skipping null ends, so a link with both ends
        /// null yields nothing.
        /// </summary>
        public IEnumerable<int> GetWorkItemIds()
        {
            if (Source != null)
            {
                yield return Source.Id;
            }

            if (Target != null)
            {
                yield return Target.Id;
            }
        }
    }
}
