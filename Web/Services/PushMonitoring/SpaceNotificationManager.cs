/*
 * Shares one hub subscription per space among many listeners and fans incoming monitoring events
 * out to them. Subscribing registers a subscription under each of its spaces and asks the hub only
 * for spaces that had no listener yet; disposing the returned handle reverses this. Start attaches
 * the reconnect handler and the hub event stream, whose events go either to entity-change
 * listeners or into cached per-space notification settings. One async lock guards both maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Events.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Jalrivan.Service.Clients.Events;
using JetBrains.Annotations;
using NLog;
using Nito.AsyncEx;

namespace Web.Services.PushMonitoring;

public class SpaceNotificationManager : ISpaceNotificationManager, IService
    {
        public SpaceNotificationManager(IClientHubConnection clientHubConnection)
        {
            this.clientHubConnection = clientHubConnection;
        }

        /// <summary>
        /// Raised after a reconnect has cleared the cached notification settings, outside the lock.
        /// </summary>
        public event EventHandler<EventArgs> MonitoringRestarted;

        [NotNull]
        public async Task<IAsyncDisposable> SubscribeToSpaceEvents([NotNull] SpaceUri[] spaceUris, ISpaceEventListener listener)
        {
            var subscription = new Subscription(this, spaceUris, listener);
            var newWatchedSpaces = new List<SpaceUri>();
            using (await asyncLock.LockAsync())
            {
                foreach (SpaceUri spaceUri in subscription.SpaceUris)
                {
                    var spaceListeners = watchedSpaces.GetOrAdd(spaceUri, _ => new List<Subscription>());
                    spaceListeners.Add(subscription);

                    // A count of one means this subscription is the first listener for the space,
                    // so only then is the hub asked for it. Example: A on {s1, s2}, then B on {s2,
                    // s3}: B's call sends only s3.
                    if (spaceListeners.Count == 1)
                        newWatchedSpaces.Add(spaceUri);
                }

                // The hub call is made while still holding the lock, so a concurrent unsubscribe
                // for the same space cannot overtake this subscribe.
                if (newWatchedSpaces.Any())
                {
                    Log.Debug("Subscribing to space notifications for {0}",
                              string.Join(",", newWatchedSpaces.Select(s => s.ToString())));
                    await clientHubConnection.ExecuteIfConnected(
                        connection => connection.SendAsync("SubscribeToMonitoringEvents", newWatchedSpaces.ToArray()));
                }
            }

            return subscription;
        }

        [NotNull, ItemNotNull]
        public async Task<Dictionary<SpaceUri, MonitorableEntityType[]>> GetSpacesWithNotifications()
        {
            using (await asyncLock.LockAsync())
            {
                // Returns a copy so callers can read it without the lock; the arrays inside are
                // the same instances.
                return new Dictionary<SpaceUri, MonitorableEntityType[]>(spacesWithNotifications);
            }
        }

        /// <summary>
        /// Only valid for a subscription added by SubscribeToSpaceEvents: the indexer throws for a
        /// space with no entry.
        /// </summary>
        private async Task UnsubscribeFromSpaceEvents([NotNull] Subscription subscription)
        {
            var removedWatchedSpaces = new List<SpaceUri>();

            using (await asyncLock.LockAsync())
            {
                foreach (var spaceUri in subscription.SpaceUris)
                {
                    var spaceListeners = watchedSpaces[spaceUri];
                    spaceListeners.Remove(subscription);

                    // Dropping the entry when its last listener leaves keeps every key in
                    // watchedSpaces paired with a non-empty list. Continuing the example,
                    // disposing A unsubscribes only s1, since B still holds s2.
                    if (spaceListeners.Count == 0)
                    {
                        watchedSpaces.Remove(spaceUri);
                        removedWatchedSpaces.Add(spaceUri);
                    }
                }

                if (removedWatchedSpaces.Any())
                {
                    Log.Debug("Unsubscribing from space notifications for {0}",
                              string.Join(",", removedWatchedSpaces.Select(s => s.ToString())));
                    await clientHubConnection.ExecuteIfConnected(
                        connection => connection.SendAsync("UnsubscribeFromMonitoringEvents", removedWatchedSpaces.ToArray()));
                }
            }
        }

        public void Start()
        {
            clientHubConnection.Reconnected += ClientHubOnReconnected;

            // The returned task is kept so Stop can dispose the subscription once it exists.
            hubEventSubscription = clientHubConnection.SubscribeAndWatchEvent<Event<IMonitoringEventContent>>(
                HubSubscribeHandler,
                "ReceiveMonitoringEvent",
                HandleMonitoringEvent);
        }

        private void ClientHubOnReconnected(object sender, EventArgs args)
        {
            // The synchronous Lock is used because an event handler cannot await; it still
            // excludes the async holders of the same lock.
            using (asyncLock.Lock())
            {
                // Settings from before the reconnect are dropped and are filled again only as new
                // settings events arrive.
                spacesWithNotifications.Clear();
            }
            MonitoringRestarted?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            // Detaches what Start attached: the reconnect handler, and the hub event subscription
            // once the task produces it. Start must have run first or this throws.
            clientHubConnection.Reconnected -= ClientHubOnReconnected;
            // If the subscription task faulted or was cancelled, nothing is disposed.
            hubEventSubscription.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);
        }

        private async Task HandleMonitoringEvent([NotNull] Event<IMonitoringEventContent> ev)
        {
            switch (ev.Content)
            {
                case ChangedEntity changedEntity:
                    await HandleEntityChangeEvent(changedEntity);
                    break;
                case SpaceNotificationSettings spaceNotifications:
                    await HandleSpaceNotificationSettingsEvent(spaceNotifications);
                    break;
            }
        }

        private async Task HandleSpaceNotificationSettingsEvent([NotNull] SpaceNotificationSettings ev)
        {
            Log.Debug("Space notifications status for '{0}': '{1}'",
                ev.SpaceUri,
                string.Join(",", ev.TypesWithNotifications.Select(t => t.ToString())));
            using (await asyncLock.LockAsync())
            {
                // Settings are cached even for spaces nobody watches, so
                // GetSpacesWithNotifications reports them too.
                spacesWithNotifications[ev.SpaceUri] = ev.TypesWithNotifications;
                var subscriptions = watchedSpaces.GetValueOrDefault(ev.SpaceUri);
                if (subscriptions != null)
                {
                    // Listeners run while the lock is held, and the lock is not reentrant, so a
                    // listener here must not wait on anything that takes it, such as disposing its
                    // subscription.
                    foreach (Subscription subscription in subscriptions)
                    {
                        if (subscription.SpaceUris.Contains(ev.SpaceUri))
                        {
                            await subscription.Listener.OnSpaceNotificationLevelChanged(
                                ev.SpaceUri,
                                ev.TypesWithNotifications);
                        }
                    }
                }
            }
        }

        private async Task HandleEntityChangeEvent([NotNull] ChangedEntity changedEntity)
        {
            Log.Debug("Received change event for '{0}'", changedEntity.EntityUri);
            // Subscriptions are matched by the space URI derived from the entity URI, not by the
            // entity URI itself.
            var spaceUri = changedEntity.EntityUri.GetAncestorOfType<SpaceUri>();
            List<Subscription> subscriptions;
            // A copy is taken under the lock, so a concurrent subscribe or unsubscribe cannot
            // change the list while this loop runs.
            using (await asyncLock.LockAsync())
            {
                subscriptions = watchedSpaces.GetValueOrDefault(spaceUri)?.ToList();
            }

            if (subscriptions != null)
            {
                // Listeners are awaited one at a time outside the lock; an exception from one
                // stops the rest.
                foreach (var subscription in subscriptions)
                {
                    if (subscription.SpaceUris.Contains(spaceUri))
                    {
                        await subscription.Listener.OnEntityChanged(changedEntity.EntityUri);
                    }
                }
            }
        }

        private async Task HubSubscribeHandler(IHubSender hub)
        {
            using (await asyncLock.LockAsync())
            {
                // Sends every watched space in one call, so the hub gets the whole local set at
                // once.
                var spaceUris = watchedSpaces.Keys.ToArray();
                await hub.SendAsync("SubscribeToMonitoringEvents", spaceUris);
            }
        }

        private class Subscription : IAsyncDisposable
        {
            private      bool isDisposed;
            private readonly SpaceNotificationManager owner;

            [NotNull, ItemNotNull]
            public HashSet<SpaceUri> SpaceUris { get; }

            public ISpaceEventListener Listener { get; }

            public Subscription(SpaceNotificationManager owner, SpaceUri[] spaceUris, ISpaceEventListener listener)
            {
                this.owner = owner;
                // Duplicate URIs collapse here; SubscribeToSpaceEvents and UnsubscribeFromSpaceEvents
                // both iterate this set, so each space holds the subscription once.
                SpaceUris  = spaceUris.ToHashSet();
                Listener   = listener;
            }

            public async ValueTask DisposeAsync()
            {
                // The flag is set only after the unsubscribe completes, so a repeat dispose after
                // success does nothing.
                if (isDisposed) return;

                await owner.UnsubscribeFromSpaceEvents(this);
                isDisposed = true;
            }
        }

        /// <summary>
        /// Subscriptions per space; a space is a key only while its list is non-empty.
        /// </summary>
        [NotNull, ItemNotNull]
        private readonly Dictionary<SpaceUri, List<Subscription>> watchedSpaces = new Dictionary<SpaceUri, List<Subscription>>();
        /// <summary>
        /// Latest hub-reported settings per space, written only by settings events and cleared on
        /// reconnect.
        /// </summary>
        [NotNull, ItemNotNull]
        private readonly Dictionary<SpaceUri, MonitorableEntityType[]> spacesWithNotifications = new Dictionary<SpaceUri, MonitorableEntityType[]>();

        [NotNull]
        private readonly AsyncLock asyncLock = new AsyncLock();

        /// <summary>
        /// Null until Start runs.
        /// </summary>
        private Task<IDisposable> hubEventSubscription;
        private readonly IClientHubConnection clientHubConnection;
        [NotNull]
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    }
