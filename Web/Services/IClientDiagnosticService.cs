/*
 * Sends a tagged diagnostic report, with an optional extended log period, and returns the report's
 * info.
 */
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Messages;

namespace Web.Services
{
    public interface IClientDiagnosticService : IService
    {
        Task<ClientDiagnosticReportInfo> SendReport(string tag, System.TimeSpan? extendedLogPeriod);
    }
}
