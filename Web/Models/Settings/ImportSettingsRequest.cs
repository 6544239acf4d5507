using Web.Services.Exporter;

namespace Web.Models.Settings
{
    public class ImportSettingsRequest
    {
        public ExportedSettings Settings { get; set; }
        public ImportExportOptions ImportOptions { get; set; }
    }
}
