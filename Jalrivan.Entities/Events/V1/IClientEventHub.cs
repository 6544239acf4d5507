/*
 * Async subscribe calls; diagnostics take a client Guid, monitoring takes space arrays and alone
 * has an unsubscribe.
 */
using System;
using System.Threading.Tasks;
using Jalrivan.Entities.Uri.V1;

namespace Jalrivan.Entities.Events.V1;

public interface IClientEventHub
{
    Task SubscribeToTeamEvents();
    Task SubscribeToDiagnosticEvents(Guid clientId);
    Task SubscribeToMonitoringEvents(SpaceUri[] spaces);
    Task UnsubscribeFromMonitoringEvents(SpaceUri[] spaces);
}
