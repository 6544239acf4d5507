/*
 * Settable flags for whether investigation can start or stop.
 */
namespace Web.ViewModels
{
    public interface IInvestigatable
    {
        bool CanInvestigate { get; set; }
        bool CanStopInvestigation { get; set; }
    }
}
