using System;
using System.Threading.Tasks;
using Jalrivan.Service.Clients.Events;
using Microsoft.AspNetCore.SignalR.Client;

namespace Web.Services;

/// <summary>
/// Calls hub methods over a SignalR connection; each call completes once the server has run it, so
/// a subscription is in place before what follows it.
/// </summary>
public class HubSender : IHubSender
{
    private readonly HubConnection hub;

    public HubSender(HubConnection hub)
    {
        this.hub = hub;
    }

    public Task SendCoreAsync(string methodName, object[] args) => hub.InvokeCoreAsync(methodName, args);

    public Task SendAsync(string methodName) => hub.InvokeAsync(methodName);

    public Task SendAsync<T1>(string methodName, T1 arg1) => hub.InvokeAsync(methodName, arg1);

    public Task SendAsync<T1, T2>(string methodName, T1 arg1, T2 arg2) => hub.InvokeAsync(methodName, arg1, arg2);
}

/// <summary>
/// Keeps reconnecting forever: at once, then after a delay that doubles up to a minute, with a
/// little randomness so that clients do not all come back together.
/// </summary>
public class InfiniteRetryPolicyWithBackoff : IRetryPolicy
{
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(1);

    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        if (retryContext.PreviousRetryCount == 0)
        {
            return TimeSpan.Zero;
        }

        var seconds = Math.Min(MaxDelay.TotalSeconds, Math.Pow(2, Math.Min(retryContext.PreviousRetryCount, 6)));
        return TimeSpan.FromSeconds(seconds * (0.9 + Random.Shared.NextDouble() * 0.2));
    }
}
