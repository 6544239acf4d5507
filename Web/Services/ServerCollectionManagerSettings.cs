using System;
using System.Collections.Generic;
using Jalrivan.Common;
using Jalrivan.Entities;

namespace Web.Services
{
    /// <summary>
    /// The modules in the order they are shown; each one's settings are stored under its own key.
    /// </summary>
    public class ServerCollectionManagerSettings : ISettingsBase
    {
        public List<ServerInfo> ModuleList { get; set; } = new();

        public ISettingsBase Clone() => CloneUtils.DeepCloneUsingSerialization(this);
    }

    public class ServerInfo
    {
        public string TypeName { get; set; }
        public Guid InstanceId { get; set; }
    }
}
