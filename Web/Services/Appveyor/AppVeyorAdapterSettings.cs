/*
 * Adapter settings stored under a fixed key; they cap each project's fetched build history, 30 by
 * default, and clone shallowly.
 */
using Jalrivan.Common;
using Jalrivan.Entities;

namespace Web.Services.Appveyor
{
    public class AppVeyorAdapterSettings : ISettingsBase
    {
        public const string Key = "AppVeyorAdapterSettings";
        public int MaximumBuildsToTrack { get; set; } = 30;

        public ISettingsBase Clone()
        {
            return CloneUtils.ShalowClone(this);
        }
    }
}
