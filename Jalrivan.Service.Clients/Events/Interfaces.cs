using System;
using System.Threading.Tasks;
using Jalrivan.Entities.Common.V1;

namespace Jalrivan.Service.Clients.Events
{
    /// <summary>
    /// Abstraction over the real-time hub connection that StreamedRepository uses to subscribe to
    /// events and to detect reconnects.
    /// </summary>
    public interface IClientHubConnection
    {
        bool IsConnected { get; }

        /// <summary>
        /// Raised after the connection is re-established. Subscribers must assume that events were
        /// missed while it was down.
        /// </summary>
        event EventHandler<EventArgs> Reconnected;

        Task<bool> ExecuteIfConnected(Func<IHubSender, Task> action);

        /// <summary>
        /// The subscribe handler sends the server call that starts the event stream. The returned
        /// disposable ends the watch.
        /// </summary>
        Task<IDisposable> SubscribeAndWatchEvent<TEvent>(Func<IHubSender, Task> subscribeHandler, string eventReceiverMethodName, Func<TEvent, Task> handler);
    }

    public interface IHubSender
    {
        Task SendCoreAsync(string methodName, object[] args);

        Task SendAsync(string methodName);

        Task SendAsync<T1>(string methodName, T1 arg1);

        Task SendAsync<T1, T2>(string methodName, T1 arg1, T2 arg2);
    }

    /// <summary>
    /// Read and lifecycle surface of a repository that is kept current from a snapshot plus live
    /// events.
    /// </summary>
    public interface IStreamedRepository<T> where T : class
    {
        /// <summary>
        /// Called when a team event occurs
        /// </summary>
        event EventHandler<RevisionEventArgs> Changed;

        /// <summary>
        /// Gets a copy of all the entities in the repository
        /// </summary>
        Task<T[]> GetAll();

        /// <summary>
        /// Gets a copy of all the entities in the repository or an empty array if not yet loaded
        /// </summary>
        T[] GetAllOrEmptyIfNotLoaded();

        /// <summary>
        /// Gets a copy of all the entities in the repository
        /// </summary>
        Task<Revisioned<T[]>> GetAllRevisioned();

        /// <summary>
        /// Returns true if the repository has been loaded and still receiving
        /// </summary>
        bool IsLoaded();

        /// <summary>
        /// Loads the snapshot and begins receiving events
        /// </summary>
        Task Load(bool forceReload = false);

        /// <summary>
        /// Unloads the repository and stops receiving events
        /// </summary>
        Task UnLoad();
    }
}
