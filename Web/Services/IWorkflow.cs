/*
 * A cancellable workflow that reports cancellation and can clone itself.
 */
namespace Web.Services
{
    public interface IWorkflow
    {
        void Cancel();

        bool IsCanceled { get; }
        IWorkflow Clone();
    }
}
