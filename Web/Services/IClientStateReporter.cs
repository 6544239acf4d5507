/*
 * Declares a service that sends a client state report if it changed.
 */
using System.Threading.Tasks;
using Jalrivan.Common;

namespace Web.Services
{
    public interface IClientStateReporter : IService
    {
        Task<bool> SendReportIfChanged();
    }
}
