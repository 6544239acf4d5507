/*
 * Generic base that lets each adapter work with its own settings type while still exposing
 * IServerAdapter's untyped members. The untyped VerifyConnectionSettings and SetConnectionSettings
 * cast their argument to TConnectionSettings and forward to the abstract typed overloads that
 * subclasses implement. Notification members throw unless overridden and report no support by
 * default. Subclasses that change their own settings call OnSettingsUpdatedByAdapter to raise
 * ConnectionSettingsUpdatedByAdapter for subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Uri.V1;
using Web.Common;
using Web.Models;

namespace Web.Services.Builds
{
    public abstract class ServerAdapterBase<TConnectionSettings> : IServerAdapter
        where TConnectionSettings : class, IConnectionSettings, new()
    {
        public abstract Task<ServerMetadata> GetMetadata(CancellationToken cancellationToken);
        public abstract Task<ServerState> GetState(ServerStateRequest stateRequest, CancellationToken cancellationToken);
        public abstract Task VerifyConnectionSettings(TConnectionSettings settings);
        public abstract void SetConnectionSettings(TConnectionSettings settings);
        public abstract Task QueueNewBuild(string spaceName, string buildDefinitionId, string branchName = null);
        public abstract Task<User> GetCurrentUser();
        public abstract string DisplayName { get; }
        public abstract Task<ServerConnectionInfo> GetServerConnectionInfo();

        #region IServerAdapter

        public event EventHandler<ValueEventArgs<IConnectionSettings>> ConnectionSettingsUpdatedByAdapter;

        /// <summary>
        /// A settings object of another type makes the cast throw InvalidCastException; null casts
        /// to null and reaches the typed overload unchanged.
        /// </summary>
        public Task VerifyConnectionSettings(IConnectionSettings settings)
        {
            return VerifyConnectionSettings((TConnectionSettings)settings);
        }

        public void SetConnectionSettings(IConnectionSettings settings)
        {
            SetConnectionSettings((TConnectionSettings)settings);
        }

        /// <summary>
        /// Throws unless a subclass overrides it; NotificationsSupported defaults to false
        /// alongside these two methods.
        /// </summary>
        public virtual Task EnableNotifications(List<SpaceUri> spaceUris, List<Guid> teamIds)
        {
            throw new NotImplementedException();
        }

        public virtual Task DisableNotifications(List<SpaceUri> spaceUris)
        {
            throw new NotImplementedException();
        }

        public virtual bool NotificationsSupported => false;

        #endregion

        /// <summary>
        /// The null-conditional invoke makes raising with no subscribers a no-op.
        /// </summary>
        protected void OnSettingsUpdatedByAdapter(IConnectionSettings newSettings)
        {
            ConnectionSettingsUpdatedByAdapter?.Invoke(this, new ValueEventArgs<IConnectionSettings>(newSettings));
        }
    }
}
