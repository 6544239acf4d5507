// The SignalR hub of the cloud-service stand-in (CloudService.cs), at api/v1.0/ClientEvents: stands in for
// the service's client event hub (Jalrivan.Entities Events/V1/IClientEventHub.cs; events per IClientEventApi.cs). A
// connection names its client with the same ClientToken header as REST calls, and joins groups: its
// team's (ReceiveTeamEvent), its own client's (ReceiveDiagnosticEvent) and each watched space's
// (ReceiveMonitoringEvent).
using Microsoft.AspNetCore.SignalR;

namespace StandIns;

public class ClientEventsHub : Hub
{
    public override Task OnConnectedAsync() => Caller();

    public async Task SubscribeToTeamEvents()
    {
        var client = await Caller();
        var teamId = await CloudService.Locked(() => CloudService.TeamIdOf(client));
        if (teamId != null)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, CloudService.TeamGroup(teamId.Value));
        }
    }

    public async Task SubscribeToDiagnosticEvents(Guid clientId)
    {
        if ((await Caller()).Id != clientId)
        {
            throw new HubException("A client subscribes to its own diagnostics only");
        }

        await Groups.AddToGroupAsync(Context.ConnectionId, CloudService.ClientGroup(clientId));
    }

    /// <summary>
    /// Spaces come as their URI strings; a space whose notification settings are known gets them at once.
    /// </summary>
    public async Task SubscribeToMonitoringEvents(string[] spaces)
    {
        foreach (var space in spaces ?? [])
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, CloudService.SpaceGroup(space));
            var settings = await CloudService.Locked(() => CloudService.SpaceSettings(space));
            if (settings != null)
            {
                await Clients.Caller.SendAsync("ReceiveMonitoringEvent", settings);
            }
        }
    }

    public async Task UnsubscribeFromMonitoringEvents(string[] spaces)
    {
        foreach (var space in spaces ?? [])
        {
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, CloudService.SpaceGroup(space));
        }
    }

    private Task<CloudService.ClientRecord> Caller() =>
        CloudService.Locked(() => CloudService.Identify(Context.GetHttpContext()!, register: false) ?? throw new HubException("Unknown client"));
}
