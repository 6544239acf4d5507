/*
 * Holds mutable status, redirect and cancel information for a web task. Cancel only sets
 * IsCanceled and does not consult CanCancel; Clone returns a copy made by CloneUtils.
 */
using Jalrivan.Common;

namespace Web.Services
{
    public class WebTaskWorkflow : IWorkflow
    {
        public string? StatusTitle { get; set; }

        public string? StatusDetails { get; set; }

        public string? RedirectToUrl { get; set; }

        public bool CanCancel { get; set; }

        public string? RedirectToUrlOnCancel { get; set; }

        public void Cancel()
        {
            IsCanceled = true;
        }

        public bool IsCanceled { get; set; }

        public virtual IWorkflow Clone()
        {
            return CloneUtils.ShalowClone(this);
        }
    }
}
