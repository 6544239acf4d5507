using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Common.V1;
using Jalrivan.Entities.Events.V1;
using NLog;

namespace Jalrivan.Service.Clients.Events
{
    /// <summary>
    /// Keeps an in-memory copy of entities of type T keyed by TKey. It loads a server snapshot,
    /// then applies live events whose revision is newer than the last applied one. Subclasses
    /// supply the snapshot call and the key for each entity.
    /// </summary>
    public abstract class StreamedRepository<T, TKey> : IDisposable, IStreamedRepository<T> where T : class
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IClientHubConnection hub;
        private IDisposable subscriptionDisposable;

        // Locks
        private readonly AsyncLockSlim asyncLock = new AsyncLockSlim();
        /// <summary>
        /// Serialises Load and UnLoad against each other. asyncLock guards the stored state and is
        /// only taken inside this lock, never the other way round.
        /// </summary>
        private readonly AsyncLockSlim snapshotReloadLock = new AsyncLockSlim();

        // Storage
        private bool hasSnapshot;
        /// <summary>
        /// Read by HandleEvent under asyncLock while Load sets it. While it is true, incoming
        /// events are queued instead of applied.
        /// </summary>
        private volatile bool reloadingSnapshot;
        private Dictionary<TKey, T> entities = new Dictionary<TKey, T>();
        /// <summary>
        /// Starts at long.MinValue so that the first snapshot revision and any event revision
        /// compare as newer. UnLoad resets it to this value.
        /// </summary>
        private long currentRevision = long.MinValue;
        /// <summary>
        /// Holds events that arrive during a snapshot reload. They are drained in arrival order
        /// once the reload ends, whether it succeeds or fails.
        /// </summary>
        private readonly Queue<Event> pendingEvents = new Queue<Event>();

        private readonly CancellationTokenSource disposeCts = new CancellationTokenSource();

        protected StreamedRepository(IClientHubConnection hub)
        {
            this.hub = hub;
        }

        /// <summary>
        /// Called when a team event occurs
        /// </summary>
        public event EventHandler<RevisionEventArgs> Changed;

        /// <summary>
        /// Gets a copy of all the entities in the repository
        /// </summary>
        public async Task<T[]> GetAll()
        {
            var snapshot = await GetAllRevisioned();
            return snapshot.Content;
        }

        /// <summary>
        /// Gets a copy of all the entities in the repository or an empty array if not yet loaded
        /// </summary>
        public T[] GetAllOrEmptyIfNotLoaded()
        {
            // Takes the lock synchronously, so it blocks the calling thread while an async holder
            // keeps the lock.
            using (asyncLock.Lock())
            {
                if (!hasSnapshot)
                {
                    return new T[0];
                }

                // Copies the values so callers never see later changes to the dictionary.
                return entities.Values.ToArray();
            }
        }

        /// <summary>
        /// Gets a copy of all the entities in the repository
        /// </summary>
        public async Task<Revisioned<T[]>> GetAllRevisioned()
        {
            // Retry a limited number of times in case the snapshot is unloaded in the meantime
            for (int i = 0; i < 10; i++)
            {
                // Load the snapshot
                bool needToLoad;
                // The check and the load are done in separate lock scopes. The snapshot can be
                // unloaded between them, which is why the loop re-checks hasSnapshot.
                using (await asyncLock.LockAsync())
                {
                    needToLoad = !hasSnapshot;
                }

                if (needToLoad)
                {
                    // Load may throw if another load is still in progress. That exception is
                    // passed straight to the caller and does not count toward the ten tries.
                    await Load();
                }

                using (await asyncLock.LockAsync())
                {
                    if (hasSnapshot)
                    {
                        // Return a clone
                        return new Revisioned<T[]>(entities.Values.ToArray(), currentRevision);
                    }
                }
            }

            // Reached only if the snapshot was unloaded after each of ten loads, for example by
            // repeated reconnects.
            throw new InvalidOperationException("Too many snapshot reloads for the " + typeof(T).FullName);
        }

        /// <summary>
        /// Returns true if the repository has been loaded and still receiving
        /// </summary>
        public bool IsLoaded()
        {
            using (asyncLock.Lock())
            {
                return hasSnapshot;
            }
        }

        /// <summary>
        /// Runs for every team event on the hub. Events whose content is not a T are ignored, so
        /// several repositories can share one event stream.
        /// </summary>
        private async Task HandleEvent(Event ev)
        {
            if (!(ev.Content is T))
            {
                return;
            }

            var raiseEvent = false;
            using (await asyncLock.LockAsync())
            {
                // Before the first Load starts there is no snapshot and no reload, so the event is
                // dropped. The snapshot will include it later.
                if (hasSnapshot && !reloadingSnapshot)
                {
                    raiseEvent = this.ApplyEventInLock(ev);
                }
                else if (reloadingSnapshot)
                {
                    pendingEvents.Enqueue(ev);
                    // Logs once every 1000 queued events, at 1000, 2000 and so on. The single &
                    // evaluates both sides, which has the same result here.
                    if (pendingEvents.Count > 0 & pendingEvents.Count % 1000 == 0)
                    {
                        Log.Warn("Have {Count} pending events in queue", pendingEvents.Count);
                    }
                }
            }

            if (raiseEvent)
            {
                // Raised outside the lock so that handlers can call back into the repository
                // without deadlocking.
                this.Changed?.Invoke(this, new RevisionEventArgs(ev.Revision));
            }
        }

        /// <summary>
        /// Loads the snapshot and begins receiving events
        /// </summary>
        public async Task Load(bool forceReload = false)
        {
            bool hasChanged = false;
            RevisionEventArgs args = null;

            // Only let one thread load the snapshot at any given time
            using (await snapshotReloadLock.LockAsync())
            {
                // Inside snapshotReloadLock this flag can only still be true if an earlier load
                // left it set. The successful path and the failing path both clear it.
                if (reloadingSnapshot)
                {
                    Log.Error("Unexpected snapshot reload while reloading. Type: {Type}", typeof(T).FullName);
                    throw new InvalidOperationException("Already reloading the snapshot");
                }

                // Can reuse the snapshot
                if (hasSnapshot && !forceReload)
                {
                    return;
                }

                // Subscribes before the snapshot is requested, so no event made after the snapshot
                // is missed. Events that came before it are dropped later by the revision check.
                // A failed subscription (the hub not started yet) leaves no reload in progress.
                await this.EnsureSubscribedToEventsInReloadLock();
                reloadingSnapshot = true;

                Log.Debug("Loading snapshot for {Type}", typeof(T).FullName);
                IRevisioned<T[]> snapshot;
                Dictionary<TKey, T> snapshotEntities;
                try
                {
                    snapshot = await GetSnapshot();
                    // Duplicate keys fail here, so such a snapshot unwinds like a failed load.
                    snapshotEntities = snapshot.Content.ToDictionary(GetKey);
                }
                catch (Exception ex)
                {
                    // If we fail to load the snapshot, we need to unwind and re-throw
                    using (await asyncLock.LockAsync())
                    {
                        Log.Debug(ex, "Failed to load snapshot. Pending events: {EventCount}", this.pendingEvents.Count);

                        // Apply any events that arrived while we were trying to complete the snapshot
                        while (pendingEvents.Count > 0)
                        {
                            var pendingEvent = this.pendingEvents.Dequeue();

                            // Because we're async and don't pause events, we can receive events that arrived prior to the snapshot
                            hasChanged |= this.ApplyPendingEventInLock(pendingEvent);
                        }

                        // If the load fails, the old entities (if any) stay in place. Queued
                        // events are applied to them so they are not lost.
                        args = new RevisionEventArgs(currentRevision);
                        reloadingSnapshot = false;

                        // Never loaded a snapshot, don't raise events
                        if (!hasSnapshot)
                        {
                            hasChanged = false;
                        }
                    }

                    if (hasChanged)
                    {
                        this.Changed?.Invoke(this, args);
                    }

                    // Rethrow the exception after clean-up
                    throw;
                }

                using (await asyncLock.LockAsync())
                {
                    Log.Debug("Loaded snapshot for {Type}. Has {ItemCount} items and {EventCount} pending events. Revision: {Revision}", typeof(T).FullName, snapshot.Content.Length, this.pendingEvents.Count, snapshot.Revision);

                    // Apply the changes
                    entities = snapshotEntities;

                    // A reload that returns the same or an older revision raises Changed only if
                    // queued events advance it.
                    if (snapshot.Revision > this.currentRevision)
                    {
                        hasChanged = true;
                    }
                    // Set even when the snapshot revision is lower than the previous one, so later
                    // events are compared against the new snapshot.
                    this.currentRevision = snapshot.Revision;
                    hasSnapshot = true;

                    // Apply any events that arrived while we were trying to complete the snapshot
                    while (pendingEvents.Count > 0)
                    {
                        var pendingEvent = this.pendingEvents.Dequeue();

                        // Because we're async and don't pause events, we can receive events that arrived prior to the snapshot
                        hasChanged |= this.ApplyPendingEventInLock(pendingEvent);
                    }

                    args = new RevisionEventArgs(currentRevision);
                    reloadingSnapshot = false;
                }
            }

            if (hasChanged)
            {
                this.Changed?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Unloads the repository and stops receiving events
        /// </summary>
        public async Task UnLoad()
        {
            RevisionEventArgs args;
            // Takes the same lock order as Load so it cannot interleave with a snapshot load. The
            // event subscription stays active, and events are dropped until the next Load.
            using (await snapshotReloadLock.LockAsync())
            using (await asyncLock.LockAsync())
            {
                Log.Debug("Unloading snapshot for {Type}", typeof(T).FullName);

                this.currentRevision = long.MinValue;
                this.hasSnapshot = false;
                this.entities = new Dictionary<TKey, T>();
                args = new RevisionEventArgs(currentRevision);
            }

            // Always raised, even if nothing was loaded. The revision passed is long.MinValue.
            this.Changed?.Invoke(this, args);
        }

        private async Task EnsureSubscribedToEventsInReloadLock()
        {
            // Runs only under snapshotReloadLock, so the subscription happens once.
            if (subscriptionDisposable == null)
            {
                Log.Debug("Subscribing to events for {Type}", typeof(T).FullName);

                subscriptionDisposable = await hub.SubscribeAndWatchEvent<Event>(
                    connection => connection.SendAsync("SubscribeToTeamEvents"),
                    "ReceiveTeamEvent",
                    this.HandleEvent);
                hub.Reconnected += HubOnReconnected;
            }
        }

        private void HubOnReconnected(object sender, EventArgs eventArgs)
        {
            // Unloads after a reconnect because events may have been missed while disconnected.
            // The next read then fetches a fresh snapshot.
            _ = Task.Run(async () =>
            {
                await this.UnLoad();
            });
        }

        /// <summary>
        /// Applies a queued event as a live one is applied: an event of an unknown action is
        /// dropped (for a live one the hub only logs the handler's exception), so the drain goes
        /// on and the reload ends.
        /// </summary>
        private bool ApplyPendingEventInLock(Event ev)
        {
            try
            {
                return this.ApplyEventInLock(ev);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                Log.Warn(ex, "Dropping queued event of unknown action. Revision: {Revison}, EventAction: {EventAction}, Type: {Type}", ev.Revision, ev.EventAction, typeof(T).FullName);
                return false;
            }
        }

        /// <summary>
        /// Must be called with asyncLock held. Returns true only if the event changed the stored
        /// state and advanced the revision.
        /// </summary>
        private bool ApplyEventInLock(Event ev)
        {
            // Ignore events before we started collecting events (which was before we started downloading the snapshot)
            // Or events that we've already applied
            if (ev.Revision <= this.currentRevision)
            {
                Log.Debug("Skipping outdated event. Revision: {Revison}, EventAction: {EventAction}, Type: {Type}", ev.Revision, ev.EventAction, typeof(T).FullName);
                return false;
            }

            var content = (T)ev.Content;
            var key = GetKey(content);
            Log.Debug("Applying event. Revision: {Revison}, EventAction: {EventAction}, Key: {Key}, Type: {Type}", ev.Revision, ev.EventAction, key, typeof(T).FullName);
            switch (ev.EventAction)
            {
                case EventAction.Created:
                // Created and Updated both overwrite the entry, so a Created event for an existing
                // key replaces it.
                case EventAction.Updated: // Upsert
                    this.entities[key] = content;
                    break;

                case EventAction.Deleted:
                    // Deleting a key that is not present does nothing, but the revision still
                    // advances.
                    this.entities.Remove(key);
                    break;

                default:
                    // An unknown action throws while the lock is held, and the revision is not
                    // advanced.
                    throw new ArgumentOutOfRangeException("EventType");
            }

            // Revisions need not be consecutive. Only an increase is required for an event to be
            // applied.
            this.currentRevision = ev.Revision;
            return true;
        }

        public void Dispose()
        {
            // disposeCts is cancelled here, but no operation in this class observes its token.
            this.disposeCts.Cancel();
            this.hub.Reconnected -= this.HubOnReconnected;
            this.subscriptionDisposable?.Dispose();
            Log.Debug("Unsubscribed for events for {Type}", typeof(T).FullName);
        }

        /// <summary>
        /// Must return the entities together with the revision that they reflect.
        /// </summary>
        protected abstract Task<IRevisioned<T[]>> GetSnapshot();
        /// <summary>
        /// Must return a distinct key for each entity. Duplicate keys make the snapshot load fail.
        /// </summary>
        protected abstract TKey GetKey(T entity);
    }
}
