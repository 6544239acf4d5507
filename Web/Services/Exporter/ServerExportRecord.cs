/*
 * Pairs one server's module info with its settings in an export.
 */
using Jalrivan.Entities.Monitoring.V2;

namespace Web.Services.Exporter
{
    public class ServerExportRecord
    {
        public ServerInfo Info { get; set; }
        public ServerSettings Settings { get; set; }
    }
}
