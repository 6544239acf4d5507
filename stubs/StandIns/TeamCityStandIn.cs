// Stand-in for TeamCity, as Web/Services/TeamCity/TeamCityAdapter calls its REST API under
// /teamcity/{httpAuth|guestAuth}/app/rest[/{apiVersion}]/: server, users/{name}, projects, buildTypes, builds
// (of the locator it reads count and sinceBuild:(id:N); running, canceled, branch and failedToStart are
// taken as "any", as the program asks), and POST buildQueue that starts a build.
// Auth: httpAuth needs Basic with a user's name and password (else 401); guestAuth reads when "guest" is set
// (else 401) and may not queue (403). Dates go out in TeamCity's form, 20240102T030405+0000.
// State: data/teamcity.json; POST /standin/teamcity/builds {"buildType","status","state","branch","user"} adds
// a build; a build the program queues starts running on the build type's default branch.
using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIns;

public static class TeamCityStandIn
{
    private static TeamCityState state;
    private static long lastBuildId;

    public static void MapTeamCity(this WebApplication app)
    {
        state = CiStandIns.Seed<TeamCityState>(app, "teamcity");
        var seeded = state.Builds.ToList();
        state.Builds.Clear();
        seeded.ForEach(b => Add(b, DateTime.UtcNow.AddHours(state.Builds.Count - seeded.Count)));

        foreach (var prefix in new[] { "/teamcity/{auth}/app/rest", "/teamcity/{auth}/app/rest/{apiVersion}" })
        {
            var rest = app.MapGroup(prefix);
            rest.Serve("GET", "server", c => new
            {
                version = state.Version, versionMajor = int.Parse(state.Version.Split('.')[0]), versionMinor = int.Parse(state.Version.Split('.')[1]),
                internalId = state.InternalId, webUrl = c.Root,
            });
            rest.Serve("GET", "users/{name}", c => state.Users.FirstOrDefault(u => u.Username == (string)c.Http.GetRouteValue("name")) is { } user
                ? User(user)
                : Results.NotFound());
            rest.Serve("GET", "projects", c =>
            {
                var projects = state.Projects.Select(p => (object)new
                {
                    p.Id, p.Name, parentProjectId = p.Parent ?? "_Root", webUrl = $"{c.Root}/project.html?projectId={p.Id}",
                }).Prepend(new { id = "_Root", name = "<Root project>", webUrl = $"{c.Root}/project.html?projectId=_Root" }).ToList();
                return new { count = projects.Count, project = projects };
            });
            rest.Serve("GET", "buildTypes", c => new
            {
                count = state.BuildTypes.Count,
                buildType = state.BuildTypes.Select(t => new { t.Id, t.Name, projectId = t.Project, projectName = FullName(t.Project), webUrl = $"{c.Root}/viewType.html?buildTypeId={t.Id}" }),
            });
            rest.Serve("GET", "builds", c =>
            {
                var locator = Locator(c.Http.Request.Query["locator"].FirstOrDefault() ?? "");
                var since = locator.TryGetValue("sinceBuild", out var build) ? long.Parse(new string(build.Where(char.IsDigit).ToArray())) : 0;
                var builds = state.Builds.Where(b => b.Id > since).OrderByDescending(b => b.Id)
                    .Take(locator.TryGetValue("count", out var count) ? int.Parse(count) : 100).Select(b => Build(c, b)).ToList();
                return new { count = builds.Count, build = builds };
            });
            rest.Serve("POST", "buildQueue", c =>
            {
                var type = state.BuildTypes.FirstOrDefault(t => t.Id == (string)c.Body?["buildType"]?["id"]);
                if (c.User == null || type == null)
                {
                    return c.User == null ? Results.StatusCode(StatusCodes.Status403Forbidden) : Results.NotFound();
                }

                return Build(c, Add(new TeamCityBuild(0, type.Id, "SUCCESS", "running", (string)c.Body["branchName"] ?? type.DefaultBranch, c.User.Username, null, null), DateTime.UtcNow));
            });
        }

        // Test control, not part of TeamCity.
        app.MapPost("/standin/teamcity/builds", async (HttpContext http) =>
        {
            var build = await CiStandIns.Body<TeamCityBuild>(http);
            lock (state)
            {
                return state.BuildTypes.Any(t => t.Id == build.BuildType) ? CiStandIns.Json(new { id = Add(build, DateTime.UtcNow).Id }) : Results.NotFound();
            }
        });
    }

    /// <summary>
    /// Maps one request of the adapter after its auth check (see the top); the reply is JSON unless it is
    /// an IResult.
    /// </summary>
    private static void Serve(this IEndpointRouteBuilder routes, string method, string pattern, Func<Call, object> handler) =>
        routes.MapMethods(pattern, [method], async (HttpContext http) =>
        {
            var basic = CiStandIns.Basic(http);
            var user = basic is { } b ? state.Users.FirstOrDefault(u => u.Username == b.User && u.Password == b.Password) : null;
            switch ((string)http.GetRouteValue("auth"))
            {
                case "httpAuth" when user == null:
                case "guestAuth" when !state.Guest:
                    return CiStandIns.Unauthorized(http, "TeamCity");
                case "httpAuth":
                case "guestAuth":
                    break;
                default:
                    return Results.NotFound();
            }

            var body = method == "POST" ? await CiStandIns.Body<JsonNode>(http) : null;
            lock (state)
            {
                var reply = handler(new Call(http, user, body, CiStandIns.Root(http, "teamcity")));
                return reply as IResult ?? CiStandIns.Json(reply);
            }
        });

    /// <summary>
    /// Gives a build the next id and its times: started at start, finished six minutes later unless running;
    /// finished and SUCCESS unless it says otherwise.
    /// </summary>
    private static TeamCityBuild Add(TeamCityBuild build, DateTime start)
    {
        var added = build with
        {
            Id = ++lastBuildId,
            Status = build.Status ?? "SUCCESS",
            State = build.State ?? "finished",
            Started = start,
            Finished = build.State is null or "finished" ? start.AddMinutes(6) : null,
        };
        state.Builds.Add(added);
        return added;
    }

    private static object Build(Call c, TeamCityBuild b) => new
    {
        b.Id, buildTypeId = b.BuildType, number = state.Builds.Count(x => x.BuildType == b.BuildType && x.Id <= b.Id).ToString(),
        b.Status, b.State, branchName = b.Branch, webUrl = $"{c.Root}/viewLog.html?buildId={b.Id}&buildTypeId={b.BuildType}",
        startDate = Date(b.Started), finishDate = Date(b.Finished),
        triggered = state.Users.FirstOrDefault(u => u.Username == b.User) is { } user
            ? (object)new { type = "user", user = User(user) }
            : new { type = "vcs", details = "Started by a change" },
    };

    private static object User(TeamCityUser user) => new { id = user.Id, username = user.Username, name = user.Name };

    private static string FullName(string projectId) =>
        state.Projects.FirstOrDefault(p => p.Id == projectId) is { } p ? (p.Parent == null ? "" : FullName(p.Parent) + " :: ") + p.Name : null;

    private static string Date(DateTime? date) => date == null ? null : date.Value.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture) + "+0000";

    /// <summary>
    /// A locator's dimensions: "count:5,sinceBuild:(id:7),branch:default:any" gives count, sinceBuild, branch.
    /// </summary>
    private static Dictionary<string, string> Locator(string locator) =>
        CiStandIns.TopLevelItems(locator).Select(d => d.Split(':', 2)).ToDictionary(d => d[0], d => d.Length > 1 ? d[1] : "");

    private sealed record Call(HttpContext Http, TeamCityUser User, JsonNode Body, string Root);

    private sealed record TeamCityState(string Version, string InternalId, bool Guest, List<TeamCityUser> Users, List<Project> Projects, List<BuildType> BuildTypes, List<TeamCityBuild> Builds);

    private sealed record TeamCityUser(long Id, string Username, string Name, string Password);

    /// <summary>
    /// Parent: the parent project's id, none for a project under the root.
    /// </summary>
    private sealed record Project(string Id, string Name, string Parent);

    private sealed record BuildType(string Id, string Name, string Project, string DefaultBranch);

    /// <summary>
    /// Status: SUCCESS, FAILURE or UNKNOWN (canceled); State: running or finished; User: a user's name.
    /// </summary>
    private sealed record TeamCityBuild(long Id, string BuildType, string Status, string State, string Branch, string User, DateTime? Started, DateTime? Finished);
}
