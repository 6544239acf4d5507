/*
 * Event content carrying an optional period; null leaves ExtendedLogPeriod unset.
 */
using Jalrivan.Entities.Events.V1;

namespace Jalrivan.Entities.Clients.V1
{
   
    public class DiagnosticsRequest:IEventContent
    {
        public TimeSpan? ExtendedLogPeriod { get; set; }
    }
}
