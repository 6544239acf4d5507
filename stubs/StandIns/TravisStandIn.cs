// Stand-in for the Travis CI API v2 (api.travis-ci.org and api.travis-ci.com) as Web.Services.Travis.
// TravisAdapter calls it, under /travis-api/: the program's Hosts TravisOrgApiUrl and TravisComApiUrl
// point both at it. auth/github exchanges a GitHub token that GithubStandIn knows (its own or one the
// cloud service's OAuth broker issued) for a Travis token; accounts, repositories and builds are
// those of data/travis.json and of POST /standin/travis/repos/{owner}/{name}/builds; restarting a
// build queues it again.
namespace StandIns;

public static class TravisStandIn
{
    private static readonly State Data = Hosted.Seed<State>("travis", Hosted.SnakeCase);

    /// <summary>
    /// The Travis tokens handed out, with the GitHub login of each.
    /// </summary>
    private static readonly Dictionary<string, string> Tokens = new();

    public static void MapTravisStandIn(this WebApplication app)
    {
        var api = app.MapGroup("/travis-api");
        // The v2 answers are chosen by this media type; the stand-in has no others.
        api.AddEndpointFilter((context, next) => context.HttpContext.Request.Headers.Accept.ToString().Contains("application/vnd.travis-ci.2+json")
            ? next(context)
            : ValueTask.FromResult<object>(Hosted.Json(new { Error = "only API v2 (Accept: application/vnd.travis-ci.2+json) is served here" }, Hosted.SnakeCase, StatusCodes.Status406NotAcceptable)));
        api.MapPost("/auth/github", async (HttpRequest request) =>
        {
            var body = await Hosted.Body<Dictionary<string, string>>(request, Hosted.SnakeCase);
            var login = await GithubStandIn.LoginOf(body?.GetValueOrDefault("github_token"));
            lock (Data)
            {
                return Hosted.Answer(login, l =>
                {
                    var token = "travis-" + Guid.NewGuid().ToString("N");
                    Tokens[token] = l;
                    return new { AccessToken = token };
                }, Hosted.SnakeCase, StatusCodes.Status403Forbidden, new { Error = "not a Travis user" }, null);
            }
        });
        api.MapGet("/accounts", (HttpRequest request) => Reply(request, login => new
        {
            Accounts = Visible(login).GroupBy(r => r.Slug.Split('/')[0]).Select((g, i) => new
            {
                Id = i + 1, Login = g.Key, Name = g.Key, Type = g.Key == login ? "user" : "organization", ReposCount = g.Count(),
            }),
        }));
        api.MapGet("/repos", (HttpRequest request, string member, int? limit) => Reply(request, _ => new
        {
            Repos = Data.Repos.Where(r => r.Members.Contains(member)).Take(limit ?? 25).Select(r => new
            {
                r.Id, r.Slug, Active = true, LastBuildId = r.Builds.LastOrDefault()?.Id, LastBuildState = r.Builds.LastOrDefault()?.State,
            }),
        }));
        api.MapGet("/repos/{owner}/{name}/builds", (HttpRequest request, string owner, string name) => Reply(request, login =>
            Visible(login).FirstOrDefault(r => r.Slug == owner + "/" + name) is { } repo ? Builds(repo) : null));
        api.MapPost("/builds/{id:int}/restart", (HttpRequest request, int id) => Reply(request, login =>
        {
            var build = Visible(login).SelectMany(r => r.Builds).FirstOrDefault(b => b.Id == id);
            if (build == null)
            {
                return null;
            }

            (build.State, build.StartedAt, build.FinishedAt) = ("created", null, null);
            return new { Result = true, Flash = new[] { new { Notice = "The build was successfully restarted." } } };
        }));

        // Test control, not part of Travis: adds a build to a repository; the stand-in numbers it.
        app.MapPost("/standin/travis/repos/{owner}/{name}/builds", async (HttpRequest request, string owner, string name) =>
        {
            var build = await Hosted.Body<Build>(request, Hosted.SnakeCase);
            lock (Data)
            {
                build.Id = Data.Repos.SelectMany(r => r.Builds).Select(b => b.Id).DefaultIfEmpty().Max() + 1;
                Data.Repos.Single(r => r.Slug == owner + "/" + name).Builds.Add(build);
                return Hosted.Json(build, Hosted.SnakeCase);
            }
        });
    }

    private static IResult Reply(HttpRequest request, Func<string, object> answer)
    {
        lock (Data)
        {
            var login = Tokens.GetValueOrDefault(Hosted.Credential(request, "token") ?? "");
            return Hosted.Answer(login, answer, Hosted.SnakeCase, StatusCodes.Status403Forbidden, new { Error = "access denied" }, new { File = "not found" });
        }
    }

    private static IEnumerable<Repo> Visible(string login) => Data.Repos.Where(r => r.Members.Contains(login));

    /// <summary>
    /// The repository's builds, newest first, each with its own commit.
    /// </summary>
    private static object Builds(Repo repo)
    {
        var builds = repo.Builds.OrderByDescending(b => b.Id).ToList();
        return new
        {
            Builds = builds.Select(b => new
            {
                b.Id, RepositoryId = repo.Id, CommitId = b.Id, Number = (repo.Builds.IndexOf(b) + 1).ToString(), b.State,
                PullRequest = b.PullRequestNumber != null, b.PullRequestNumber, b.StartedAt, b.FinishedAt,
            }),
            Commits = builds.Select(b => new { b.Id, b.Branch, b.PullRequestNumber, b.CommitterName, b.CommitterEmail, AuthorName = b.CommitterName }),
        };
    }

    private sealed class State
    {
        public List<Repo> Repos { get; set; } = new();
    }

    private sealed class Repo
    {
        public int Id { get; set; }
        public string Slug { get; set; }
        public List<string> Members { get; set; } = new();
        public List<Build> Builds { get; set; } = new();
    }

    private sealed class Build
    {
        public int Id { get; set; }
        public string Branch { get; set; }
        public int? PullRequestNumber { get; set; }

        /// <summary>
        /// created, started, passed, failed, errored or canceled.
        /// </summary>
        public string State { get; set; }
        public string CommitterName { get; set; }
        public string CommitterEmail { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
    }
}
