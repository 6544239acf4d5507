/*
 * Persists UI preferences under the UI key: sort options, whether to hide the user's own work item
 * changes, and a zoom factor. New instances start with the default sort and a zoom of 1.0.
 */
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.Common.V1;

namespace Web.Services
{
    [SettingsKey(Key)]
    public class UiSettings : ISingleInstanceSettingsBase
    {
        public const string Key = "UI";

        public UiSettings()
        {
            SortOptions = EntitySortOptions.Default;
            ZoomFactor = 1.0d;
        }

        public ISettingsBase Clone() => CloneUtils.DeepCloneUsingSerialization(this);

        public EntitySortOptions SortOptions { get; set; }

        public bool HideMyWorkItemChanges { get; set; }
        public double ZoomFactor { get; set; }
    }
}
