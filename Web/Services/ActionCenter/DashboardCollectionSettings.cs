using System.Collections.Generic;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;

namespace Web.Services.ActionCenter
{
    /// <summary>
    /// This is a single settings instance stored under Key. Dashboards starts as an empty list.
    /// </summary>
    [SettingsKey(Key)]
    public class DashboardCollectionSettings : ISingleInstanceSettingsBase
    {
        public const string Key = "DashboardCollection";

        public ISettingsBase Clone()
        {
            return this.DeepCloneUsingSerialization();
        }

        public List<DashboardInfo> Dashboards { get; set; } = new List<DashboardInfo>();
    }
}
