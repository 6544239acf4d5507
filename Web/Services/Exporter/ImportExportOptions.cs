/*
 * Holds two flags choosing which settings groups an export or import covers; ToString shows both.
 */
namespace Web.Services.Exporter
{
    public class ImportExportOptions
    {
        public bool AppSettings { get; set; }
        public bool DashboardSettings { get; set; }

        public override string ToString()
        {
            return $"{nameof(AppSettings)}: {AppSettings}, {nameof(DashboardSettings)}: {DashboardSettings}";
        }
    }
}
