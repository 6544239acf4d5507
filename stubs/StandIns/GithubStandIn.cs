// Stand-in for the GitHub REST API (api.github.com) as Web.Services.Github.GithubAdapter calls it through
// Octokit, under /github/ (the connection's server URL): the signed-in user of a token (user), the
// repositories the user can reach (user/repos), and of such a repository its pull requests (filtered by
// state) with their reviews, its Actions workflows and their runs (newest first, per_page of them); a
// re-run request makes a new queued run of the same workflow and branch. Users with their tokens,
// repositories with their members, workflows, runs and pull requests are those of data/github.json, of
// POST /standin/github/users and of POST /standin/github/repos/{owner}/{name}/runs or /pulls; a token
// the cloud service's OAuth broker issued (CloudService.IssuedTokens) belongs to the first user.
// Travis's stand-in asks it whose a GitHub token is.
namespace StandIns;

public static class GithubStandIn
{
    private static readonly State Data = Hosted.Seed<State>("github", Hosted.SnakeCase);

    public static void MapGithubStandIn(this WebApplication app)
    {
        app.MapGet("/github/user", (HttpRequest request) => Reply(request, null, null, (u, _, web) =>
            new { u.Login, u.Id, u.Name, u.Email, Type = "User", Url = web + "users/" + u.Login }));
        app.MapGet("/github/user/repos", (HttpRequest request) => Reply(request, null, null, (user, _, web) =>
            Data.Repositories.Where(r => r.Members.Contains(user.Login)).Select(r => new { r.Id, r.Name, r.FullName, Owner = Person(r.Owner), HtmlUrl = web + r.FullName })));
        app.MapGet("/github/repos/{owner}/{name}/pulls", (HttpRequest request, string owner, string name, string state) => Reply(request, owner, name, (_, repository, web) =>
            repository.Pulls.Where(p => state == "all" || p.State == (state ?? "open")).OrderByDescending(p => p.CreatedAt).Select(p => new
            {
                Id = repository.Id * 1000 + p.Number, p.Number, p.Title, p.State, p.CreatedAt, HtmlUrl = web + repository.FullName + "/pull/" + p.Number,
                User = Person(p.User), RequestedReviewers = p.RequestedReviewers.Select(Person), Assignees = p.Assignees.Select(Person),
            })));
        app.MapGet("/github/repos/{owner}/{name}/pulls/{number:int}/reviews", (HttpRequest request, string owner, string name, int number) => Reply(request, owner, name, (_, repository, _) =>
            repository.Pulls.FirstOrDefault(p => p.Number == number)?.Reviews.Select((v, i) => new { Id = i + 1, User = Person(v.User), v.State })));
        app.MapGet("/github/repos/{owner}/{name}/actions/workflows", (HttpRequest request, string owner, string name) => Reply(request, owner, name, (_, repository, web) => new
        {
            TotalCount = repository.Workflows.Count,
            Workflows = repository.Workflows.Select(w => new { w.Id, w.Name, w.Path, State = "active", HtmlUrl = web + repository.FullName + "/actions/workflows/" + Path.GetFileName(w.Path) }),
        }));
        app.MapGet("/github/repos/{owner}/{name}/actions/runs", (HttpRequest request, string owner, string name, int? per_page) => Reply(request, owner, name, (_, repository, web) => new
        {
            TotalCount = repository.Runs.Count,
            WorkflowRuns = repository.Runs.OrderByDescending(r => r.Id).Take(per_page ?? 30).Select(r => new
            {
                r.Id, repository.Workflows.Single(w => w.Id == r.WorkflowId).Name, r.WorkflowId, r.HeadBranch, r.Status, r.Conclusion, Actor = Person(r.Actor), TriggeringActor = Person(r.Actor),
                r.CreatedAt, RunStartedAt = r.CreatedAt, r.UpdatedAt, HtmlUrl = web + repository.FullName + "/actions/runs/" + r.Id,
            }),
        }));
        app.MapPost("/github/repos/{owner}/{name}/actions/runs/{id:int}/rerun", (HttpRequest request, string owner, string name, int id) => Reply(request, owner, name, (user, repository, _) =>
        {
            var run = repository.Runs.FirstOrDefault(r => r.Id == id);
            if (run == null)
            {
                return null;
            }

            Add(repository, new Run { WorkflowId = run.WorkflowId, HeadBranch = run.HeadBranch, Status = "queued", Actor = user.Login });
            return Hosted.Json(new { }, Hosted.SnakeCase, StatusCodes.Status201Created);
        }));

        // Test control, not part of GitHub: adds a run or a pull request to a repository; the stand-in numbers it.
        app.MapPost("/standin/github/repos/{owner}/{name}/runs", async (HttpRequest request, string owner, string name) =>
        {
            var run = await Hosted.Body<Run>(request, Hosted.SnakeCase);
            lock (Data)
            {
                return Hosted.Json(Add(Data.Repositories.Single(r => r.FullName == owner + "/" + name), run), Hosted.SnakeCase);
            }
        });
        app.MapPost("/standin/github/repos/{owner}/{name}/pulls", async (HttpRequest request, string owner, string name) =>
        {
            var pull = await Hosted.Body<Pull>(request, Hosted.SnakeCase);
            lock (Data)
            {
                var repository = Data.Repositories.Single(r => r.FullName == owner + "/" + name);
                (pull.Number, pull.CreatedAt) = (repository.Pulls.Select(p => p.Number).DefaultIfEmpty().Max() + 1, DateTime.UtcNow);
                repository.Pulls.Add(pull);
                return Hosted.Json(pull, Hosted.SnakeCase);
            }
        });

        // Test control, not part of GitHub: adds a user with the tokens it signs in with.
        app.MapPost("/standin/github/users", async (HttpRequest request) =>
        {
            var user = await Hosted.Body<User>(request, Hosted.SnakeCase);
            lock (Data)
            {
                Data.Users.Add(user);
                return Hosted.Json(user, Hosted.SnakeCase);
            }
        });
    }

    /// <summary>
    /// The answer for the token's user and, when owner is given, the repository owner/name that the user
    /// can reach: 401 without a known token, 404 when there is no such repository or answer.
    /// </summary>
    private static async Task<IResult> Reply(HttpRequest request, string owner, string name, Func<User, Repo, string, object> answer)
    {
        var user = await UserOf(Hosted.Credential(request, "token") ?? Hosted.Credential(request, "Bearer"));
        lock (Data)
        {
            return Hosted.Answer(user, u =>
                {
                    var repository = Data.Repositories.FirstOrDefault(r => r.FullName == owner + "/" + name && r.Members.Contains(u.Login));
                    return owner != null && repository == null ? null : answer(u, repository, Hosted.Base(request, "/github/"));
                },
                Hosted.SnakeCase, StatusCodes.Status401Unauthorized, new { Message = "Bad credentials", DocumentationUrl = "https://docs.github.com/rest" },
                new { Message = "Not Found", DocumentationUrl = "https://docs.github.com/rest" });
        }
    }

    /// <summary>
    /// Numbers the run after every run so far and adds it, created and updated now.
    /// </summary>
    private static Run Add(Repo repository, Run run)
    {
        run.Id = Data.Repositories.SelectMany(r => r.Runs).Select(r => r.Id).DefaultIfEmpty().Max() + 1;
        run.CreatedAt = run.UpdatedAt = DateTime.UtcNow;
        repository.Runs.Add(run);
        return run;
    }

    private static object Person(string login) => Data.Users.FirstOrDefault(u => u.Login == login) is { } u ? new { u.Login, u.Id, u.Name, Type = "User" } : null;

    /// <summary>
    /// The GitHub login that token signs in, or null.
    /// </summary>
    public static async Task<string> LoginOf(string token) => (await UserOf(token))?.Login;

    private static async Task<User> UserOf(string token)
    {
        var issued = token != null && await CloudService.Locked(() => CloudService.IssuedTokens.Contains(token));
        lock (Data)
        {
            return Data.Users.FirstOrDefault(u => token != null && u.Tokens.Contains(token)) ?? (issued ? Data.Users.FirstOrDefault() : null);
        }
    }

    private sealed class State
    {
        public List<User> Users { get; set; } = new();
        public List<Repo> Repositories { get; set; } = new();
    }

    private sealed class Repo
    {
        public int Id { get; set; }
        public string Owner { get; set; }
        public string Name { get; set; }
        public string FullName => Owner + "/" + Name;
        public List<string> Members { get; set; } = new();
        public List<Workflow> Workflows { get; set; } = new();
        public List<Run> Runs { get; set; } = new();
        public List<Pull> Pulls { get; set; } = new();
    }

    private sealed class Workflow
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }

    private sealed class Run
    {
        public int Id { get; set; }
        public int WorkflowId { get; set; }
        public string HeadBranch { get; set; }

        /// <summary>
        /// queued, in_progress or completed; a completed run has a conclusion: success, failure, cancelled, ...
        /// </summary>
        public string Status { get; set; }
        public string Conclusion { get; set; }
        public string Actor { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    private sealed class Pull
    {
        public int Number { get; set; }
        public string Title { get; set; }
        public string State { get; set; } = "open";
        public string User { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<string> RequestedReviewers { get; set; } = new();
        public List<string> Assignees { get; set; } = new();
        public List<Review> Reviews { get; set; } = new();
    }

    private sealed class Review
    {
        public string User { get; set; }

        /// <summary>
        /// APPROVED, CHANGES_REQUESTED or COMMENTED.
        /// </summary>
        public string State { get; set; }
    }

    private sealed class User
    {
        public string Login { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public List<string> Tokens { get; set; } = new();
    }
}
