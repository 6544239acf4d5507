using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Jalrivan.Entities.Clients.V1;
using Jalrivan.Entities.Events.V1;
using Jalrivan.Entities.Messages;
using Jalrivan.Service.Clients;
using Jalrivan.Service.Clients.Events;
using NLog;

namespace Web.Services
{
    /// <summary>
    /// Answers the hub's diagnostics requests for this client: logs in detail for the period
    /// asked, then uploads the zipped log folder. The revision of the last request answered is
    /// kept in DiagnosticSettings, so a request is answered once.
    /// </summary>
    public class ClientDiagnosticService : IClientDiagnosticService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IClientHubConnection hubConnection;
        private readonly IClientDiagnosticsClient diagnosticsClient;
        private readonly IConfigurationManager configurationManager;
        private IDisposable hubSubscription;

        public ClientDiagnosticService(IClientHubConnection hubConnection, IClientDiagnosticsClient diagnosticsClient, IConfigurationManager configurationManager)
        {
            this.hubConnection = hubConnection;
            this.diagnosticsClient = diagnosticsClient;
            this.configurationManager = configurationManager;
        }

        public void Start()
        {
            this.hubSubscription = this.hubConnection.SubscribeAndWatchEvent<Event>(
                hub => hub.SendAsync("SubscribeToDiagnosticEvents", this.configurationManager.ClientId),
                "ReceiveDiagnosticEvent",
                this.HandleDiagnosticEvent).GetAwaiter().GetResult();
        }

        public void Stop()
        {
            this.hubSubscription?.Dispose();
        }

        public async Task<ClientDiagnosticReportInfo> SendReport(string tag, TimeSpan? extendedLogPeriod)
        {
            if (extendedLogPeriod > TimeSpan.Zero)
            {
                Log.Info("Extended logging for {0} before sending a diagnostic report", extendedLogPeriod);
                var request = new object();
                LogManagementService.SetMinimumLevel(request, LogLevel.Trace);
                try
                {
                    await Task.Delay(extendedLogPeriod.Value);
                }
                finally
                {
                    LogManagementService.SetMinimumLevel(request, null);
                }
            }

            var logFolder = GlobalDiagnosticsContext.Get("logFolder");
            var zipFile = Path.Combine(this.configurationManager.RuntimeTempFolder, Guid.NewGuid().ToString("N") + ".zip");
            using (var zip = new FileStream(zipFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
            {
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    foreach (var file in Directory.EnumerateFiles(logFolder, "*", SearchOption.AllDirectories))
                    {
                        // Shared for writing, since NLog keeps the current file open.
                        using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var entry = archive.CreateEntry(Path.GetRelativePath(logFolder, file)).Open())
                        {
                            await source.CopyToAsync(entry);
                        }
                    }
                }

                zip.Position = 0;
                var report = await this.diagnosticsClient.UploadReportAsync(tag, new FileParameter(zip, "logs.zip", "application/zip"));
                Log.Info("Diagnostic report '{0}' uploaded. Id: {1}", tag, report?.Id);
                return report;
            }
        }

        private async Task HandleDiagnosticEvent(Event ev)
        {
            var settings = this.configurationManager.GetOrCreateSettings<DiagnosticSettings>();
            if (ev.Content is not DiagnosticsRequest request || ev.Revision <= settings.DiagnosticRequestRevision)
            {
                return;
            }

            Log.Info("Diagnostics requested. Revision: {0}. Extended log period: {1}", ev.Revision, request.ExtendedLogPeriod);
            settings.DiagnosticRequestRevision = ev.Revision;
            this.configurationManager.SaveSettings(settings);

            // The hub reads its next message only after this handler returns, and the report
            // waits for the whole extended period, so it runs on its own.
            _ = Task.Run(async () =>
            {
                try
                {
                    await this.SendReport("request-" + ev.Revision, request.ExtendedLogPeriod);
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Cannot send the requested diagnostic report");
                }
            });
        }
    }
}
