/*
 * Monitoring settings for a build definition, with a per-branch settings list.
 */
using System.Collections.Generic;

namespace Web.Services
{
    public class BuildDefinitionMonitoringSettings : MonitorableEntitySettings
    {
        /// <summary>
        /// The constructor leaves this null until it is assigned.
        /// </summary>
        public List<BuildBranchMonitoringSettings> Branches { get; set; }

        public BuildDefinitionMonitoringSettings()
        {
        }
    }
}
