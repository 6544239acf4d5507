/*
 * Keeps one client connection to the service's event hub and lets callers register events whose
 * server-side subscription must be resent on every connection. Start builds the hub with identity
 * and authorization headers, hooks its lifecycle events and launches a background retry loop.
 * HubOnConnected runs after the first connect and after each automatic reconnect: it sets the
 * connected flag, replays each stored subscribe handler and raises Reconnected. Start must precede
 * SubscribeAndWatchEvent. A change to the user, team or proxy settings stops the hub and runs the
 * retry loop again.
 */
using System.Collections.Concurrent;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Service.Clients.Events;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Net.Http.Headers;
using NLog;

namespace Web.Services;

public class ClientHubConnection : IClientHubConnection, IService
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private readonly IConfigurationManager configurationManager;
    private readonly CancellationTokenSource cancellationTokenSource = new();
    /// <summary>
    /// Subscriptions to replay on each connection, keyed by EventSubscription.Id. It is concurrent
    /// because callers add and dispose entries while hub callbacks iterate it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, EventSubscription> subscriptions = [];
    private HubConnection? hub;

    /// <summary>
    /// Volatile because hub callbacks on pool threads write it while callers on other threads read
    /// it through IsConnected.
    /// </summary>
    private volatile bool isConnected;

    public ClientHubConnection(IConfigurationManager configurationManager)
    {
        this.configurationManager = configurationManager;
    }

    public bool IsConnected => isConnected;

    public event EventHandler<EventArgs>? Reconnected;

    /// <summary>
    /// Runs the action only while the flag says connected and reports whether it ran. When not
    /// connected the action is skipped and nothing is queued for later.
    /// </summary>
    public async Task<bool> ExecuteIfConnected(Func<IHubSender, Task> action)
    {
        if (IsConnected)
        {
            await action(new HubSender(hub!));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Registers handler on the hub at once, then stores the subscription so its subscribeHandler
    /// is resent after each connect. If the hub is already connected, the handler is sent here as
    /// well; otherwise the next HubOnConnected sends it. Disposing the result unregisters the local
    /// handler and drops it from replay. Throws InvalidOperationException before Start.
    /// </summary>
    public async Task<IDisposable> SubscribeAndWatchEvent<TEvent>(Func<IHubSender, Task>? subscribeHandler, string eventReceiverMethodName, Func<TEvent, Task> handler)
    {
        EnsureStarted();

        var disposable = hub!.On(eventReceiverMethodName, handler);
        EventSubscription subscription = new(this, disposable, subscribeHandler, eventReceiverMethodName);
        subscriptions.TryAdd(subscription.Id, subscription);

        if (hub.State == HubConnectionState.Connected && subscription.SubscribeHandler is not null)
        {
            await subscription.SubscribeHandler(new HubSender(hub));
        }

        return subscription;
    }

    private void UnsubscribeFromEvent(Guid subscriptionId)
    {
        subscriptions.TryRemove(subscriptionId, out _);
    }

    private void EnsureStarted()
    {
        if (hub is null)
        {
            throw new InvalidOperationException("ClientHubConnection is not started yet");
        }
    }

    public void Start()
    {
        // The configure callback fills the connection headers: a user agent made from the product
        // and version, the client id in N format, and a request id of "sr" plus the first 10 hex
        // characters of a new Guid (12 characters in all). It also adds a ClientToken
        // authorization carrying the client id in D format and the stored client secret.
        hub = new HubConnectionBuilder()
            .WithUrl($"{configurationManager.ServiceApiUrl}v1.0/ClientEvents", options =>
            {
                options.Proxy = configurationManager.WebProxy;
                options.Headers.Add(HeaderNames.UserAgent, new System.Net.Http.Headers.ProductInfoHeaderValue(configurationManager.UserAgentProduct, configurationManager.AppVersion).ToString());
                options.Headers.Add("X-Client-Id", configurationManager.ClientId.ToString("N"));
                var requestId = "sr" + Guid.NewGuid().ToString("N").Substring(0, 10);
                options.Headers.Add("X-Request-Id", requestId);

                var appSettings = configurationManager.GetOrCreateSettings<AppSettings>();
                options.Headers.Add(HeaderNames.Authorization, new System.Net.Http.Headers.AuthenticationHeaderValue("ClientToken", $"clientId={configurationManager.ClientId:D}," +
                                                                                                                                     $"clientSecret={appSettings.ClientSecret.GetValue()}").ToString());
            })
            .WithAutomaticReconnect(new InfiniteRetryPolicyWithBackoff())
            .AddNewtonsoftJsonProtocol(opt =>
            {
                JsonSerializerUtils.ApplyDefaultSettings(opt.PayloadSerializerSettings);
            })
            .Build();

        // Reconnected and the first connect in ConnectWithRetries share HubOnConnected, so
        // server-side subscriptions are replayed after every reconnect. A drop that starts the
        // automatic reconnect counts as not connected, as a close does.
        hub.Reconnected += HubOnConnected;
        hub.Reconnecting += HubOnClosed;
        hub.Closed += HubOnClosed;
        configurationManager.SettingsChanged += ConfigurationManagerOnSettingsChanged;

        // Returns at once; the connection is made on a pool thread.
        ConnectWithRetries();
    }

    /// <summary>
    /// Shared by Reconnecting and Closed, so ExecuteIfConnected refuses work for the whole
    /// reconnect window and not only after a final close.
    /// </summary>
    private async Task HubOnClosed(Exception? arg)
    {
        isConnected  = false;
    }

    /// <summary>
    /// Re-sends every subscribe handler because the server side does not keep them across
    /// connections. Iterates a snapshot so subscriptions added or disposed meanwhile do not break
    /// the loop; a handler that fails does not keep the later ones from being replayed.
    /// </summary>
    private async Task HubOnConnected(string? arg)
    {
        isConnected = true;
        Log.Debug("Event hub connected");
        foreach (var subscription in subscriptions.ToArray())
        {
            if (subscription.Value.SubscribeHandler is not null)
            {
                try
                {
                    await subscription.Value.SubscribeHandler(new HubSender(hub!));
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Cannot subscribe to '{0}'", subscription.Value.EventReceiverMethodName);
                }
            }
        }

        // Raised after the replay, so listeners see the subscriptions already restored. It is
        // raised after the first connect too, not only after reconnects.
        Reconnected?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reconnects only for a save where both the old and new values are AppSettings and the user
    /// id, team id, proxy URL or proxy credentials differ. Saves of other keys or of unrelated
    /// fields leave the connection alone. The stop and restart run on a pool thread so the caller
    /// that saved is not blocked.
    /// </summary>
    private void ConfigurationManagerOnSettingsChanged(object? sender, Common.ValueChangedEventArgs<Jalrivan.Entities.ISettingsBase> e)
    {
        if (e.New is AppSettings newSettings && e.Old is AppSettings oldSettings && hub is not null &&
            (newSettings.JalrivanUser?.Id != oldSettings.JalrivanUser?.Id || newSettings.TeamId != oldSettings.TeamId || 
             newSettings.ProxyUrl != oldSettings.ProxyUrl || newSettings.ProxyCredentials != oldSettings.ProxyCredentials))
        {
            Log.Info("Settings has changed. Reconnecting...");

            Task.Run(async () =>
            {
                await hub.StopAsync();
                ConnectWithRetries();
            });
        }
    }

    /// <summary>
    /// Loops until connected or until Stop cancels. Each wait is min(60, attempt*5 + 0..4) seconds:
    /// attempt 0 waits 0 to 4 s, attempt 3 waits 15 to 19 s, and from attempt 12 on the wait stays
    /// at 60 s. Failures are logged at most once per ten minutes.
    /// </summary>
    private void ConnectWithRetries()
    {
        Task.Run(async () =>
        {
            var retryAttempt = 0;

            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // A failure after the start is retried without starting the connected hub again.
                    if (hub.State == HubConnectionState.Disconnected)
                    {
                        await hub.StartAsync();
                    }

                    // Handler failures are caught inside HubOnConnected, so a subscribe error
                    // alone does not send the loop into another retry.
                    await HubOnConnected(null);
                    Log.Debug("Initial event hub connection established");
                    break;
                }
                catch (Exception ex)
                {
                    Log.LogOnce(TimeSpan.FromMinutes(10), LogLevel.Warn, ex, "Cannot connect to event hub");
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(60, retryAttempt * 5 + Random.Shared.Next(5))));
                    retryAttempt++;
                }
            }
        });
    }

    /// <summary>
    /// Cancels the retry loop before disposing the hub and blocks until disposal completes. It
    /// needs a prior Start, since hub is dereferenced.
    /// </summary>
    public void Stop()
    {
        configurationManager.SettingsChanged -= ConfigurationManagerOnSettingsChanged;
        cancellationTokenSource.Cancel();
        hub!.DisposeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Handle returned by SubscribeAndWatchEvent. It holds the hub's own handler registration and
    /// the subscribe handler to replay.
    /// </summary>
    private class EventSubscription : IDisposable
    {
        private readonly ClientHubConnection owner;
        private readonly IDisposable hubSubscription;
        public Guid Id { get; } = Guid.NewGuid();
        public string EventReceiverMethodName { get; }

        public EventSubscription(ClientHubConnection owner, IDisposable hubSubscription, Func<IHubSender, Task>? subscribeHandler, string eventReceiverMethodName)
        {
            this.owner = owner;
            this.hubSubscription = hubSubscription;
            EventReceiverMethodName = eventReceiverMethodName;
            SubscribeHandler = subscribeHandler;
        }

        public Func<IHubSender, Task>? SubscribeHandler { get; }

        /// <summary>
        /// Removes the entry from the replay set first, then unregisters the hub handler. The
        /// server-side subscription is not undone here.
        /// </summary>
        public void Dispose()
        {
            owner.UnsubscribeFromEvent(Id);
            hubSubscription.Dispose();
        }
    }
}
