/*
 * Periodically reports a summary of this client's monitor severities to the team-state endpoint of
 * the service. Start runs ReportLoop on a pool thread, and Stop cancels it. Each pass calls
 * SendReportIfChanged, which builds a ClientState from the dashboard view models and posts it only
 * when it differs from the last state built. An async lock serializes SendReportIfChanged, so the
 * loop and outside callers cannot both compare against and replace previousState at once.
 */
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Teams.State;
using NLog;
using Web.ViewModels;
using Web.ViewModels.V3;

namespace Web.Services;

public class ClientStateReporter : IClientStateReporter, IService
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private readonly IJalrivanServiceClient jalrivanServiceClient;
    private readonly IConfigurationManager configurationManager;
    private readonly IDashboardService dashboardService;
    private readonly CancellationTokenSource cancellationTokenSource = new();

    private Task? reporterTask;
    /// <summary>
    /// The last state built. It is null until the first pass, which forces the first report to be
    /// sent.
    /// </summary>
    private ClientState? previousState;
    private AsyncLockSlim asyncLock = new();

    public ClientStateReporter(IJalrivanServiceClient jalrivanServiceClient, IConfigurationManager configurationManager, IDashboardService dashboardService)
    {
        this.jalrivanServiceClient = jalrivanServiceClient;
        this.configurationManager = configurationManager;
        this.dashboardService = dashboardService;
    }

    public void Start()
    {
        reporterTask = Task.Run(async () => await ReportLoop());
    }

    public void Stop()
    {
        cancellationTokenSource.Cancel();
    }

    /// <summary>
    /// Counts each entity of every entity-list panel across all dashboards, skipping team members,
    /// into one counter per severity. Total always grows; Acknowledged, Investigating (an
    /// in-progress investigate activity) and NeedsAttention grow when they apply. An entity shown
    /// in two panels is counted twice. IsFocused is always false and Date is the current UTC time.
    /// </summary>
    public async Task<ClientState> GetClientState()
    {
        var dashboardCollection = await dashboardService.GetDashboardCollectionViewModel();
        var state = new ClientState();
        var appSettings = configurationManager.GetOrCreateSettings<AppSettings>("App");
        state.Date = DateTime.UtcNow;
        state.IsFocused = false;
        state.ClientId = new Guid(appSettings.ClientId);

        foreach (var dashboard in dashboardCollection.Dashboards)
        {
            IEnumerable<IMonitorableEntityViewModel> monitors = dashboard.Panels.OfType<EntityListPanelViewModel>()
                .SelectMany(p => p.Entities).Where(e => e.Type != MonitorableEntityType.TeamMember);
            foreach (var monitor in monitors)
            {
                MonitorCounter counter;
                switch (monitor.Severity)
                {
                    case Severity.Ok:
                        counter = state.OkMonitor;
                        break;
                    case Severity.Info:
                        counter = state.InfoMonitor;
                        break;
                    case Severity.Warning:
                        counter = state.WarningMonitor;
                        break;
                    case Severity.Critical:
                        counter = state.CriticalMonitor;
                        break;
                    default:
                        // A severity outside the four known ones aborts the whole state build; the
                        // report loop logs this and backs off.
                        throw new ArgumentOutOfRangeException();
                }

                counter.Total++;
                if (monitor is { IsAcknowledged: true })
                {
                    counter.Acknowledged++;
                }

                if (monitor is not null)
                {
                    if (monitor.Activities.Any(a => a.InProgress && a.Type == ActivityType.Investigate))
                    {
                        counter.Investigating++;
                    }
                }

                if (monitor.NeedsAttention)
                {
                    counter.NeedsAttention++;
                }
            }
        }

        return state;
    }

    public async Task<bool> SendReportIfChanged()
    {
        using (await asyncLock.LockAsync())
        {
            var appSettings = configurationManager.GetOrCreateSettings<AppSettings>("App");

            // Without a team there is nowhere to report, so nothing is built or sent and the loop
            // waits its short delay.
            if (appSettings.TeamId == Guid.Empty)
            {
                return false;
            }

            var currentState = await GetClientState();
            var needToSend = previousState == null || !ComparisonUtils.DeepEqualsSlow(currentState, previousState, ComparisonMode.Equals);
            if (needToSend)
            {
                await jalrivanServiceClient.ApiPost(
                    "/api/v2.0/teamState/SetUserState",
                    new SetUserStateRequest
                    {
                        TeamId = appSettings.TeamId,
                        ClientState = currentState
                    });
            }

            // Only reached when the post did not throw, so after a failed post the same change is
            // sent again on the next pass.
            previousState = currentState;

            return needToSend;
        }
    }

    /// <summary>
    /// Waits 10 s after a pass that sent nothing, 40 to 59 s after a sent report, and 60 to 119 s
    /// after an exception (the upper bound of Random.Next is exclusive). Once Stop cancels, the
    /// next pass ends the task by throwing OperationCanceledException instead of waiting.
    /// </summary>
    private async Task ReportLoop()
    {
        var random = new Random();
        while (!cancellationTokenSource.IsCancellationRequested)
        {
            var delay = TimeSpan.FromSeconds(10);

            try
            {
                var sent = await SendReportIfChanged();

                if (sent)
                {
                    delay = TimeSpan.FromSeconds(random.Next(40, 60));
                }
            }
            catch (Exception ex)
            {
                Log.LogOnce(TimeSpan.FromMinutes(5), LogLevel.Warn, ex, "Cannot report client status");
                delay = TimeSpan.FromSeconds(random.Next(60, 120));
            }

            cancellationTokenSource.Token.ThrowIfCancellationRequested();
            await Task.Delay(delay);
        }
    }
}
