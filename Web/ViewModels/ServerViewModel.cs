/*
 * Adds an optional state to the server configuration view model, and produces copies limited by
 * entity counts by delegating to the state's own ApplyLimits.
 */
using System;
using Jalrivan.Entities.Connector.V1;
using Web.Utils;

namespace Web.ViewModels
{
    public class ServerViewModel : ServerConfigViewModel
    {
        public ServerViewModel(
            ConnectionSettingType serverType,
            Guid instanceId,
            ServerStatus serverStatus,
            string statusMessage,
            string name,
            ServerStateViewModel state = null) : base(serverType, instanceId, serverStatus, statusMessage, name)
        {
            State = state;
        }

        /// <summary>
        /// Builds an Online server with no status message, named after the state; state must not be
        /// null, since its Name is read.
        /// </summary>
        public ServerViewModel(ConnectionSettingType serverType, Guid instanceId, ServerStateViewModel state)
            : this(serverType, instanceId, ServerStatus.Online, null, state.Name, state)
        {
        }

        public ServerStateViewModel State { get; }

        /// <summary>
        /// With no state, returns this unchanged; otherwise it builds a new view model from the
        /// parsed InstanceId text, so the status resets to Online with no message.
        /// </summary>
        public ServerViewModel ApplyLimits(MonitorableEntitiesCounts monitorableEntitiesCounts)
        {
            if (State == null)
            {
                return this;
            }

            var newState = State.ApplyLimits(monitorableEntitiesCounts);
            return new ServerViewModel(ServerType, new Guid(InstanceId), newState);
        }
    }
}
