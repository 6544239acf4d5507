/*
 * Groups a build module's connection and monitoring settings with a version number; a new instance
 * starts at version 2 with fresh monitoring settings and no connection.
 */
using System;
using Jalrivan.Common;
using Jalrivan.Entities.Interfaces;
using Web.Compatibility.V1;

namespace Web.Services.Builds.Settings
{
    public class BuildModuleSettings : ISettingsBase
    {
        public BuildModuleSettings()
        {
            this.Monitoring = new BuildMonitoringSettings();
            this.Version = 2;
        }

        public int Version { get; set; }
        public IConnectionSettings Connection { get; set; }
        public BuildMonitoringSettings Monitoring { get; set; }

        /// <summary>
        /// Connection and monitoring are cloned through their own Clone, and a null stays null;
        /// Version comes from the constructor.
        /// </summary>
        public ISettingsBase Clone()
        {
            return new BuildModuleSettings
            {
                Connection = (IConnectionSettings)this.Connection?.Clone(),
                Monitoring = (BuildMonitoringSettings)this.Monitoring?.Clone(),
            };
        }
    }
}
