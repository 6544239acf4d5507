// Stand-in for the AppVeyor REST API (ci.appveyor.com/api) as Web.Services.Appveyor.AppVeyorAdapter calls
// it, under /appveyor/api/: the program's Hosts AppVeyorApiUrl points at it. A Bearer token names a user
// and so the accounts whose projects it sees: projects, user/session, a project's build history, and
// POST builds, which queues a new build. Users, accounts, projects and builds are those of
// data/appveyor.json and of POST /standin/appveyor/projects/{account}/{slug}/builds.
namespace StandIns;

public static class AppVeyorStandIn
{
    private static readonly State Data = Hosted.Seed<State>("appveyor", Hosted.CamelCase);

    public static void MapAppVeyorStandIn(this WebApplication app)
    {
        var api = app.MapGroup("/appveyor/api");
        api.MapGet("/projects", (HttpRequest request) => Reply(request, user => Data.Projects.Where(p => Sees(user, p)).Select(Summary)));
        api.MapGet("/user/session", (HttpRequest request) => Reply(request, user => new { User = new { user.UserId, user.FullName, user.Email }, user.Accounts }));
        api.MapGet("/projects/{account}/{slug}/history", (HttpRequest request, string account, string slug, int recordsNumber) => Reply(request, user =>
            Find(user, account, slug) is { } project ? new { Project = Summary(project), Builds = project.Builds.OrderByDescending(b => b.BuildId).Take(recordsNumber) } : null));
        api.MapPost("/builds", async (HttpRequest request) =>
        {
            var start = await Hosted.Body<StartBuild>(request, Hosted.CamelCase);
            return Reply(request, user => Find(user, start?.AccountName, start?.ProjectSlug) is { } project
                ? Add(project, new Build { Status = "queued", Branch = start.Branch, CommitterName = user.FullName, CommitterUsername = user.Email })
                : null);
        });

        // Test control, not part of AppVeyor: adds a build; the stand-in numbers it.
        app.MapPost("/standin/appveyor/projects/{account}/{slug}/builds", async (HttpRequest request, string account, string slug) =>
        {
            var build = await Hosted.Body<Build>(request, Hosted.CamelCase);
            lock (Data)
            {
                return Hosted.Json(Add(Data.Projects.Single(p => p.AccountName == account && p.Slug == slug), build), Hosted.CamelCase);
            }
        });
    }

    private static IResult Reply(HttpRequest request, Func<User, object> answer)
    {
        lock (Data)
        {
            var user = Data.Users.FirstOrDefault(u => u.Token == Hosted.Credential(request, "Bearer"));
            return Hosted.Answer(user, answer, Hosted.CamelCase, StatusCodes.Status401Unauthorized, new { Message = "Authorization required" },
                new { Message = "Project not found or access denied." });
        }
    }

    private static bool Sees(User user, Project project) => user.Accounts.Any(a => a.AccountName == project.AccountName);

    private static Project Find(User user, string account, string slug) => Data.Projects.FirstOrDefault(p => p.AccountName == account && p.Slug == slug && Sees(user, p));

    private static object Summary(Project project) => new { ProjectId = Data.Projects.IndexOf(project) + 1, project.AccountName, project.Name, project.Slug };

    private static Build Add(Project project, Build build)
    {
        build.BuildId = Data.Projects.SelectMany(p => p.Builds).Select(b => b.BuildId).DefaultIfEmpty().Max() + 1;
        build.BuildNumber = project.Builds.Select(b => b.BuildNumber).DefaultIfEmpty().Max() + 1;
        build.Version ??= "1.0." + build.BuildNumber;
        build.Branch ??= project.Builds.LastOrDefault()?.Branch ?? "master";
        build.Created ??= DateTime.UtcNow;
        project.Builds.Add(build);
        return build;
    }

    private sealed class State
    {
        public List<User> Users { get; set; } = new();
        public List<Project> Projects { get; set; } = new();
    }

    private sealed class User
    {
        public int UserId { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Token { get; set; }
        public List<Account> Accounts { get; set; } = new();
    }

    private sealed record Account(long AccountId, string AccountName, string PlanId);

    private sealed record StartBuild(string AccountName, string ProjectSlug, string Branch);

    private sealed class Project
    {
        public string AccountName { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        public List<Build> Builds { get; set; } = new();
    }

    private sealed class Build
    {
        public int BuildId { get; set; }
        public int BuildNumber { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// queued, running, success, failed or cancelled.
        /// </summary>
        public string Status { get; set; }
        public string Branch { get; set; }
        public int? PullRequestId { get; set; }
        public string CommitterName { get; set; }
        public string CommitterUsername { get; set; }
        public string AuthorName { get; set; }
        public string AuthorUsername { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? Finished { get; set; }
    }
}
