/*
 * Asynchronous receive methods for team, diagnostic and monitoring events; only monitoring events
 * take typed content.
 */
using System.Threading.Tasks;

namespace Jalrivan.Entities.Events.V1;

public interface IClientEventApi
{
    Task ReceiveTeamEvent(Event ev);
    Task ReceiveDiagnosticEvent(Event ev);
    Task ReceiveMonitoringEvent(Event<IMonitoringEventContent> ev);
}
