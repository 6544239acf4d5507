// Stand-in for the maker's cloud service, part two (see CloudService.cs): what a team shares (shared
// dashboards, activities and comments, each change broadcast on the hub with the team's next revision;
// team presence), the investigations of monitored spaces with their long-polled updates, diagnostics
// reports, monitoring events for spaces and usage events.
using System.Globalization;
using System.Net;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Clients.V1;
using Jalrivan.Entities.Events.V1;
using Jalrivan.Entities.Messages;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Entities.Teams.State;
using Jalrivan.Entities.Uri.V1;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns;

public static partial class CloudService
{
    private static readonly TimeSpan LongestPoll = TimeSpan.FromMinutes(3);
    private static readonly Dictionary<string, SpaceDto> Spaces = new();
    private static readonly Dictionary<string, MonitorableEntityType[]> SpaceNotificationTypes = new();
    private static readonly List<JToken> UsageEvents = new();
    private static TaskCompletionSource spacesChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static string reportFolder;
    private static int reportCount;

    /// <summary>
    /// For diagnostics and monitoring events. The program answers a diagnostics request only above the
    /// revision it answered last, so these start from the clock, above what an earlier run sent.
    /// </summary>
    private static long eventRevision = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static void MapCollaboration(IEndpointRouteBuilder api)
    {
        const string activities = "v1.0/activities/", comments = "v1.0/comments/", dashboards = "v1.0/dashboards/", teamState = "v2.0/teamState/";
        api.Serve(activities + "CreateActivity", c =>
        {
            var (activity, team) = (c.Body<Activity>(), c.Team);
            (activity.Id, activity.User, activity.Started, activity.InProgress, activity.Finished) = (Guid.NewGuid(), c.User, DateTime.UtcNow, true, null);
            team.Activities[activity.Id] = activity;
            c.Send(team, EventAction.Created, activity);
            return activity;
        });
        api.Serve(activities + "UpdateActivity", c =>
        {
            var (update, team) = (c.Body<Activity>(), c.Team);
            var activity = Find(team.Activities, update.Id);
            (activity.InProgress, activity.Finished, activity.ExpiresAt) = (update.InProgress, update.Finished, update.ExpiresAt);
            c.Send(team, EventAction.Updated, activity);
            return null;
        });
        api.Serve(activities + "DeleteActivity", c => Delete(c, c.Team.Activities, c.QueryGuid("activityId")));
        api.Serve(activities + "GetTeamActivities", c =>
        {
            // Those in progress, and those that ended since includeInactiveSince.
            var since = DateTime.TryParse(c.Query("includeInactiveSince"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var date) ? date : DateTime.MaxValue;
            var team = c.Team;
            return new RevisionedActivityArray
            {
                Revision = team.Revision,
                Content = team.Activities.Values.Where(a => (a.InProgress && !(a.ExpiresAt < DateTime.UtcNow)) || (a.Finished ?? a.ExpiresAt ?? a.Started) >= since).ToArray(),
            };
        });

        api.Serve(comments + "CreateComment", c =>
        {
            var (comment, team) = (c.Body<Comment>(), c.Team);
            (comment.Id, comment.Author, comment.Created, comment.LastUpdate) = (Guid.NewGuid(), c.User, DateTime.UtcNow, DateTime.UtcNow);
            team.Comments[comment.Id] = comment;
            c.Send(team, EventAction.Created, comment);
            return comment;
        });
        api.Serve(comments + "UpdateComment", c =>
        {
            var (update, team) = (c.Body<Comment>(), c.Team);
            var comment = OwnComment(c, update.Id);
            (comment.Message, comment.LastUpdate) = (update.Message, DateTime.UtcNow);
            c.Send(team, EventAction.Updated, comment);
            return null;
        });
        api.Serve(comments + "DeleteComment", c => Delete(c, c.Team.Comments, OwnComment(c, c.QueryGuid("commentId")).Id));
        api.Serve(comments + "GetTeamComments", c => new RevisionedCommentArray { Revision = c.Team.Revision, Content = c.Team.Comments.Values.ToArray() });

        // The settings are kept as they came, $type and all, and handed back verbatim.
        api.Serve(dashboards + "GetSharedDashboardInfos", c => new RevisionedDashboardInfoArray { Revision = c.Team.Revision, Content = c.Team.Dashboards.Values.ToArray() });
        api.Serve(dashboards + "GetDashboardSettings", c => Find(c.Team.DashboardSettings, c.QueryGuid("id")));
        api.Serve(dashboards + "CreateSharedDashboard", c => SaveDashboard(c, update: false));
        api.Serve(dashboards + "UpdateDashboard", c => SaveDashboard(c, update: true));
        api.Serve(dashboards + "DeleteDashboard", c => Delete(c, c.Team.Dashboards, c.QueryGuid("id")));

        api.Serve(teamState + "SetUserState", c =>
        {
            var request = c.Body<SetUserStateRequest>();
            var team = TeamNamed(c, request.TeamId);
            team.States[c.User.Id] = request.ClientState ?? throw Invalid("A client state is required");
            team.StateRevision++;
            return null;
        });
        api.Serve(teamState + "GetTeamState", c =>
        {
            var request = c.Body<GetTeamStateRequest>();
            var team = TeamNamed(c, request.TeamId);
            return request.Revision == team.StateRevision ? null : new TeamState
            {
                Revision = team.StateRevision,
                Users = team.States.ToDictionary(s => s.Key, s => new TeamUserState { PrimaryClient = s.Value }),
            };
        });
    }

    private static DashboardInfo SaveDashboard(Call c, bool update)
    {
        var (settings, team) = (c.Body<JObject>(), c.Team);
        var id = (Guid?)settings["id"] ?? Guid.Empty;
        if (id == Guid.Empty)
        {
            throw Invalid("A dashboard needs an id");
        }

        var known = update ? Find(team.Dashboards, id) : team.Dashboards.GetValueOrDefault(id);

        // Its revision is the one the event below carries.
        var info = new DashboardInfo
        {
            Id = id, Revision = team.Revision + 1, Name = (string)settings["name"], IsShared = true, LastSettingsChangeDate = DateTime.UtcNow,
            LastSettingsChangeBy = c.User, Owner = known?.Owner ?? c.User,
        };
        (team.Dashboards[id], team.DashboardSettings[id]) = (info, settings);
        c.Send(team, known == null ? EventAction.Created : EventAction.Updated, info);
        return info;
    }

    private static object Delete<T>(Call c, Dictionary<Guid, T> items, Guid id) where T : IEventContent
    {
        var item = Find(items, id);
        items.Remove(id);
        c.Send(c.Team, EventAction.Deleted, item);
        if (item is DashboardInfo)
        {
            c.Team.DashboardSettings.Remove(id);
        }

        return null;
    }

    private static Comment OwnComment(Call c, Guid id)
    {
        var comment = Find(c.Team.Comments, id);
        return comment.Author?.Id == c.User.Id ? comment : throw Fail(HttpStatusCode.Forbidden, ErrorCodes.Forbidden, "Only its author changes a comment");
    }

    private static T Find<T>(Dictionary<Guid, T> items, Guid id) =>
        items.TryGetValue(id, out var item) ? item : throw Fail(HttpStatusCode.NotFound, ErrorCodes.NotFound, $"No {typeof(T).Name} {id} in the team");

    private static TeamRecord TeamNamed(Call c, Guid teamId) =>
        c.Team is var team && team.Id == teamId ? team : throw Fail(HttpStatusCode.Forbidden, ErrorCodes.TeamMembershipRequired, "Not a member of that team");

    private static void MapSpacesAndDiagnostics(IEndpointRouteBuilder api)
    {
        // Investigations of the builds of a monitored space; SharedStateManager sends no client header.
        const string investigations = "v2.0/investigations/";
        api.Serve(investigations + "Start", c =>
        {
            var request = c.Body<CreateInvestigationRequest>();
            var investigation = request.Investigation ?? throw Invalid("An investigation is required");
            (investigation.Id, investigation.Created, investigation.LastUpdate, investigation.IsActive) = (Guid.NewGuid(), DateTime.UtcNow, DateTime.UtcNow, true);
            ChangeSpace(request.SpaceId, space => space.Investigations.Add(investigation));
            return new CreateInvestigationResponse { Id = investigation.Id };
        });
        api.Serve(investigations + "Resume", c =>
        {
            var request = c.Body<ResumeInvestigationRequest>();
            return ChangeInvestigation(request.SpaceId, request.InvestigationId, i => i.IsActive = true);
        });
        api.Serve(investigations + "Stop", c =>
        {
            var request = c.Body<DeleteInvestigationRequest>();
            return ChangeInvestigation(request.SpaceId, request.InvestigationId, i => i.IsActive = false);
        });
        api.Serve(investigations + "SetComment", c =>
        {
            var request = c.Body<SetInvestigationCommentRequest>();
            return ChangeInvestigation(request.SpaceId, request.InvestigationId, i => i.Comment = request.Comment);
        });

        // Long poll: answers every space asked for as soon as one of them is at another revision than
        // the one asked, or after maxWaitTime (three minutes at most).
        api.Map("v1.0/get_space_updates", async http =>
        {
            var request = JsonConvert.DeserializeObject<SpaceUpdatesRequest>(await new StreamReader(http.Request.Body).ReadToEndAsync(), Json);
            var asked = request?.Spaces ?? [];
            var until = DateTime.UtcNow + (request?.MaxWaitTime < LongestPoll ? request.MaxWaitTime : LongestPoll);
            while (!http.RequestAborted.IsCancellationRequested)
            {
                var (json, changed, signal) = await Locked(() =>
                {
                    var spaces = asked.Select(s => Spaces.GetValueOrDefault(s.Id) ?? new SpaceDto { Id = s.Id, Investigations = new() }).ToArray();
                    return (JsonConvert.SerializeObject(new SpaceStatesDto { Spaces = spaces }, Json), spaces.Zip(asked).Any(s => s.First.Revision != s.Second.Revision), spacesChanged.Task);
                });
                if (changed || DateTime.UtcNow >= until)
                {
                    await WriteJson(http, json);
                    return;
                }

                await Task.WhenAny(signal, Task.Delay(until - DateTime.UtcNow, http.RequestAborted));
            }
        });

        const string diagnostics = "v1.0/clientDiagnostics/";
        api.Serve(diagnostics + "UploadReport", c =>
        {
            var client = c.Client;
            var file = c.Form?.Files["content"] ?? throw Invalid("The report goes as the form field 'content'");
            var id = ++reportCount;
            var path = Path.Combine(reportFolder, $"report-{id}.zip");
            Directory.CreateDirectory(reportFolder);
            using (var target = File.Create(path))
            {
                file.CopyTo(target);
            }

            Console.WriteLine($"Diagnostic report {id} ({c.Query("tag")}) from client {client.Id}: {path}");
            return new ClientDiagnosticReportInfo { Id = id };
        });
        api.Serve(diagnostics + "RequestReport", c =>
        {
            _ = c.Client;
            TimeSpan? period = TimeSpan.TryParse(c.Query("extendedLogPeriod"), CultureInfo.InvariantCulture, out var value) ? value : null;
            var request = new Event(++eventRevision, EventAction.Created, new DiagnosticsRequest { ExtendedLogPeriod = period });
            c.Sends.Add(hub.Clients.Group(ClientGroup(c.QueryGuid("clientId"))).SendAsync("ReceiveDiagnosticEvent", request));
            return null;
        });

        // Which entity types of a space notify by themselves; a client subscribing to the space gets it too.
        api.Serve("v1.0/notificationSpace/SetEnabledTypes", c =>
        {
            _ = c.Client;
            var space = EntityUri.Create(c.Query("uri") ?? throw Invalid("uri is required")) as SpaceUri ?? throw Invalid("Not a space uri");
            SpaceNotificationTypes[space.ToString()] = (c.Query("types") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Enum.Parse<MonitorableEntityType>).ToArray();
            c.Sends.Add(hub.Clients.Group(SpaceGroup(space.ToString())).SendAsync("ReceiveMonitoringEvent", SpaceSettings(space.ToString())));
            return null;
        });

        api.Serve("v1.0/usageEvents/Log", c =>
        {
            UsageEvents.Add(c.Body<JToken>());
            return null;
        });
    }

    /// <summary>
    /// Test control, not part of the service: the change a monitored server's webhook would report.
    /// </summary>
    private static void MapChangedEntity(IEndpointRouteBuilder routes) => routes.Serve("/standin/monitoring/ChangedEntity", c =>
    {
        var entity = EntityUri.Create(c.Query("entityUri") ?? throw Invalid("entityUri is required"));
        var space = entity.GetAncestorOrSelfOfType<SpaceUri>() ?? throw Invalid("The entity is in no space");
        c.Sends.Add(hub.Clients.Group(SpaceGroup(space.ToString())).SendAsync("ReceiveMonitoringEvent", new Event(++eventRevision, EventAction.Updated, new ChangedEntity { EntityUri = entity })));
        return null;
    });

    private static void ChangeSpace(string spaceId, Action<SpaceDto> change)
    {
        if (!Spaces.TryGetValue(spaceId ?? throw Invalid("A space id is required"), out var space))
        {
            Spaces[spaceId] = space = new SpaceDto { Id = spaceId, Investigations = new() };
        }

        change(space);
        space.Revision++;
        spacesChanged.TrySetResult();
        spacesChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private static object ChangeInvestigation(string spaceId, Guid id, Action<InvestigationDto> change)
    {
        var investigation = Spaces.GetValueOrDefault(spaceId ?? "")?.Investigations.FirstOrDefault(i => i.Id == id)
                            ?? throw Fail(HttpStatusCode.NotFound, ErrorCodes.NotFound, "No such investigation in the space");
        ChangeSpace(spaceId, _ =>
        {
            change(investigation);
            investigation.LastUpdate = DateTime.UtcNow;
        });
        return null;
    }

    /// <summary>
    /// The notification settings of a space as a monitoring event, or null while none were set.
    /// </summary>
    internal static Event SpaceSettings(string space) => SpaceNotificationTypes.TryGetValue(space, out var types)
        ? new Event(++eventRevision, EventAction.Updated, new SpaceNotificationSettings { SpaceUri = (SpaceUri)EntityUri.Create(space), TypesWithNotifications = types })
        : null;

    internal static string TeamGroup(Guid teamId) => "team:" + teamId.ToString("N");

    internal static string ClientGroup(Guid clientId) => "client:" + clientId.ToString("N");

    internal static string SpaceGroup(string space) => "space:" + space;
}
