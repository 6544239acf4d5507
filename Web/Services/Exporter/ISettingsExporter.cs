/*
 * Exports settings to one object and imports them, under shared options.
 */
namespace Web.Services.Exporter
{
    public interface ISettingsExporter
    {
        ExportedSettings Export(ImportExportOptions options);
        void Import(ExportedSettings settings, ImportExportOptions options);
    }
}
