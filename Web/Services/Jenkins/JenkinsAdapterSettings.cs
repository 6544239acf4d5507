using System;
using Jalrivan.Common;
using Jalrivan.Entities;

namespace Web.Services.Jenkins
{
    /// <summary>
    /// Persisted adapter settings, stored under "JenkinsAdapterSettings" through the configuration
    /// manager. MaximumTrackedRunningBuilds must not exceed the per-job and per-branch limits, or
    /// the quick check finds every cached job outdated.
    /// </summary>
    public class JenkinsAdapterSettings : ISettingsBase
    {
        /// <summary>
        /// A cached running build younger than this is reloaded, since its details are still
        /// being filled in.
        /// </summary>
        public TimeSpan BuildInitializationTime { get; set; } = TimeSpan.FromMinutes(1);

        public int DegreeOfParallelism { get; set; } = 4;

        public int MaximumTrackedRunningBuilds { get; set; } = 5;

        public int MaximumTrackedChangeSets { get; set; } = 10;

        public int MaximumTrackedContributors { get; set; } = 10;

        public int MaximumBuildsPerJob { get; set; } = 30;

        public int MaximumBuildsPerBranchJob { get; set; } = 10;

        public int TreeScanningDepth { get; set; } = 3;

        public bool ShowBranchesWithUnexpectedBuildResults { get; set; }

        public ISettingsBase Clone()
        {
            return this.ShalowClone();
        }
    }
}
