/*
 * Adapter settings stored under Key. MaxTrackedBuilds, which defaults to 3000, caps both the
 * builds asked for per refresh and the builds kept in the cache.
 */
using JetBrains.Annotations;
using Jalrivan.Entities;
using Jalrivan.Common;

namespace Web.Services.TeamCity
{
    public class TeamCityAdapterSettings : ISettingsBase
    {
        public const string Key = "TeamCityAdapterSettings";
        public ISettingsBase Clone()
        {
            return this.ShalowClone();
        }

        [UsedImplicitly]
        public int MaxTrackedBuilds { get; set; } = 3000;
    }
}
