// Stand-in for Team Foundation Server (2013 and 2015+) and Azure DevOps, as Web/Services/Tfs calls them
// (MultiVersionTfsAdapter probing the build API 2.0, Tfs2013Adapter, Tfs2015Adapter, VstsAdapter):
// collections under /tfs/{collection}/ (projects, connection data, build definitions and builds, queueing
// a build, work item queries and work items, Git repositories and pull requests), and the Azure DevOps
// profile at /vssps/_apis/profile/profiles/me (setting Hosts:VstsProfileUrl points the program at it).
// Auth: Basic with a user's login and password, or any user name with the user's token (a personal access
// token), or Bearer with a token the cloud stand-in's OAuth broker issued (CloudService.IssuedTokens; it
// signs in as the first user); anything else is 401. A collection of "version": "2013" has no build API
// 2.0 (404, which makes the program use its 2013 requests) and serves the 2013 requests instead.
// State: data/tfs.json; POST /standin/tfs/builds {"collection","project","build":{...}} adds a build; a
// build the program queues is added, notStarted, on the definition's branch.
using System.Text.Json.Nodes;

namespace StandIns;

public static class TfsStandIn
{
    private static readonly DateTime Started = DateTime.UtcNow;
    private static TfsState state;

    public static void MapTfs(this WebApplication app)
    {
        state = CiStandIns.Seed<TfsState>(app, "tfs");
        foreach (var collection in state.Collections)
        {
            foreach (var project in collection.Projects)
            {
                var seeded = project.Builds.ToList();
                project.Builds.Clear();
                project.Builds.AddRange(seeded.Select((b, i) => Stamp(collection, b, Started.AddHours(i - seeded.Count))));
            }
        }

        var tfs = app.MapGroup("/tfs/{collection}");
        tfs.Serve("GET", "_apis/projects", null, c => Values(c.Collection.Projects.Take(c.Top).Select(p => new { id = p.Id, name = p.Name, state = "wellFormed" })));
        tfs.Serve("GET", "_apis/connectionData", null, c => new
        {
            authorizedUser = new { id = c.User.Id, providerDisplayName = c.User.Name },
            instanceId = c.Collection.InstanceId,
        });

        // 2015+: every definition of the collection (what the program probes); 2013: a project's, and none
        // of the build API 2.0.
        tfs.Serve("GET", "_apis/build/definitions", null, c => c.Collection.Is2013
            ? c.Query("api-version") == null && c.Project != null ? Values(c.Project.Definitions.Select(DefinitionJson)) : Results.NotFound()
            : Values(c.Collection.Projects.SelectMany(p => p.Definitions).Take(c.Top).Select(DefinitionJson)));
        tfs.Serve("GET", "_apis/build/builds", true, c => Values(c.Project.Builds
            .Where(b => b.Definition == DefinitionId(c.Query("definition")))
            .Select(b => new
            {
                id = b.Id, status = b.Status == "completed" ? (b.Result == "canceled" ? "stopped" : b.Result) : b.Status,
                b.QueueTime, b.StartTime, b.FinishTime, reason = "manual",
                requests = new[] { new { requestedFor = Identity(b.By) } },
            })));
        tfs.Serve("GET", "{project}/_api/_build/queueBuild", true, c => Queue(c, DefinitionId(c.Query("definitionUri")), null) is { } build ? new { status = build.Status } : Results.NotFound());

        tfs.Serve("GET", "{project}/_apis/build/definitions", false, c => Values(c.Project.Definitions.Select(DefinitionJson)));
        tfs.Serve("GET", "{project}/_apis/build/builds", false, c => Values(c.Project.Builds
            .Where(b => c.Query("definitions") == null || c.Query("definitions").Split(',').Contains(b.Definition.ToString()))
            .OrderByDescending(b => b.Id).Take(c.Top).Select(b => BuildJson(c, b))));
        tfs.Serve("POST", "{project}/_apis/build/builds", false, c =>
        {
            var build = Queue(c, (int?)c.Body?["definition"]?["id"] ?? 0, (string)c.Body?["sourceBranch"]);
            return build == null ? Results.NotFound() : BuildJson(c, build);
        });

        // The query tree two levels deep: a folder per "folder" of the seed, its queries under it.
        tfs.Serve("GET", "{project}/_apis/wit/queries", null, c => Values(c.Project.Queries.GroupBy(q => q.Folder ?? "Shared Queries").Select(g => new
        {
            id = g.Key, name = g.Key, path = g.Key, isFolder = true, hasChildren = true,
            children = g.Select(q => new { id = q.Id, name = q.Name, path = $"{g.Key}/{q.Name}", queryType = "flat", isFolder = false }),
        })));
        tfs.Serve("GET", "{project}/_apis/wit/wiql/{query}", null, c => c.Project.Queries.FirstOrDefault(q => q.Id.ToString() == (string)c.Http.GetRouteValue("query")) is { } query
            ? (object)new { queryType = "flat", workItems = c.Project.WorkItems.Where(w => query.Type == null || w.Type == query.Type).Select(w => new { id = w.Id }) }
            : Results.NotFound());
        tfs.Serve("GET", "_apis/wit/workitems", null, c => Values(c.Collection.Projects
            .SelectMany(p => p.WorkItems.Where(w => (c.Query("ids") ?? "").Split(',').Contains(w.Id.ToString())).Select(w => new
            {
                id = w.Id, rev = w.Rev,
                fields = new Dictionary<string, object>
                {
                    ["System.Title"] = w.Title, ["System.WorkItemType"] = w.Type, ["System.TeamProject"] = p.Name,
                    ["System.ChangedBy"] = User(w.ChangedBy) is { } u ? $"{u.Name} <{u.Login}>" : null, ["System.ChangedDate"] = w.Changed ?? Started,
                }.Where(f => c.Query("fields")?.Split(',').Contains(f.Key) != false).ToDictionary(),
            }))));

        tfs.Serve("GET", "{project}/_apis/git/repositories", null, c => Values(c.Project.Repositories.Select(r => new { id = r.Name, name = r.Name })));
        tfs.Serve("GET", "{project}/_apis/git/repositories/{repository}/pullRequests", null, c => c.Project.Repositories.FirstOrDefault(r => r.Name == (string)c.Http.GetRouteValue("repository")) is { } repository
            ? Values(repository.PullRequests.Where(r => (c.Query("searchCriteria.status") ?? "active") == (r.Status ?? "active")).Select(r => new
            {
                pullRequestId = r.Id, r.Title, status = r.Status ?? "active", creationDate = r.Created ?? Started, createdBy = Identity(r.CreatedBy),
                reviewers = (r.Reviewers ?? []).Select(v => new { id = User(v.Key)?.Id, displayName = User(v.Key)?.Name, uniqueName = v.Key, vote = v.Value }),
                repository = new { name = repository.Name },
            }))
            : Results.NotFound());

        app.Serve("GET", "/vssps/_apis/profile/profiles/me", null, c => new { id = c.User.Id, displayName = c.User.Name, emailAddress = c.User.Email, publicAlias = c.User.Id });

        // Test control, not part of TFS.
        app.MapPost("/standin/tfs/builds", async (HttpContext http) =>
        {
            var added = await CiStandIns.Body<AddedBuild>(http);
            lock (state)
            {
                var collection = state.Collections.FirstOrDefault(c => Same(c.Name, added.Collection));
                var project = collection?.Projects.FirstOrDefault(p => Same(p.Name, added.Project));
                if (project?.Definitions.Any(d => d.Id == added.Build.Definition) != true)
                {
                    return Results.NotFound();
                }

                var build = Stamp(collection, added.Build, DateTime.UtcNow);
                project.Builds.Add(build);
                return CiStandIns.Json(new { id = build.Id });
            }
        });
    }

    /// <summary>
    /// Maps one request of the adapters: answers 401 to unknown credentials, 404 to an unknown collection or
    /// project (from the route or projectName) and to a collection of the other version where only2013 is
    /// set; the handler's reply is JSON unless it is an IResult.
    /// </summary>
    private static void Serve(this IEndpointRouteBuilder routes, string method, string pattern, bool? only2013, Func<Call, object> handler) =>
        routes.MapMethods(pattern, [method], async (HttpContext http) =>
        {
            var user = await Authenticate(http);
            if (user == null)
            {
                return CiStandIns.Unauthorized(http, "TFS");
            }

            var body = method == "POST" ? await CiStandIns.Body<JsonNode>(http) : null;
            lock (state)
            {
                var collectionName = (string)http.GetRouteValue("collection");
                var collection = state.Collections.FirstOrDefault(c => Same(c.Name, collectionName));
                var projectName = (string)http.GetRouteValue("project") ?? http.Request.Query["projectName"].FirstOrDefault();
                var project = collection?.Projects.FirstOrDefault(p => Same(p.Name, projectName));
                if ((collectionName != null && collection == null) || (projectName != null && project == null) || (only2013 != null && only2013 != collection?.Is2013))
                {
                    return Results.NotFound();
                }

                var reply = handler(new Call(http, user, collection, project, body));
                return reply as IResult ?? CiStandIns.Json(reply);
            }
        });

    private static async Task<TfsUser> Authenticate(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var token = header[7..].Trim();
            return await CloudService.Locked(() => CloudService.IssuedTokens.Contains(token)) ? state.Users[0] : null;
        }

        return CiStandIns.Basic(http) is { } basic
            ? state.Users.FirstOrDefault(u => basic.Password == u.Token || (Same(u.Login, basic.User.Split('\\')[^1]) && basic.Password == u.Password))
            : null;
    }

    /// <summary>
    /// Adds a build the program queued, on the definition's branch unless it names one; null for an unknown
    /// definition.
    /// </summary>
    private static Build Queue(Call c, int definitionId, string branch)
    {
        var definition = c.Project.Definitions.FirstOrDefault(d => d.Id == definitionId);
        if (definition == null)
        {
            return null;
        }

        var build = Stamp(c.Collection, new Build(0, definitionId, branch ?? definition.Branch, "notStarted", null, c.User.Login, null, null, null), DateTime.UtcNow);
        c.Project.Builds.Add(build);
        return build;
    }

    /// <summary>
    /// Gives a build the collection's next id, a status (completed unless it has one) and its times: queued
    /// at queued, started a minute later unless notStarted, finished five minutes after that when completed.
    /// </summary>
    private static Build Stamp(Collection collection, Build build, DateTime queued) => build with
    {
        Id = ++collection.LastBuildId,
        Status = build.Status ?? "completed",
        QueueTime = queued,
        StartTime = build.Status == "notStarted" ? null : queued.AddMinutes(1),
        FinishTime = build.Status is null or "completed" ? queued.AddMinutes(6) : null,
    };

    private static object BuildJson(Call c, Build b) => new
    {
        id = b.Id, buildNumber = b.Id.ToString(), b.Status, b.Result, b.QueueTime, b.StartTime, b.FinishTime,
        sourceBranch = b.Branch, reason = "manual", requestedFor = Identity(b.By), repository = new { type = "TfsGit" },
        definition = new { id = b.Definition },
        _links = new { web = new { href = $"{CiStandIns.Root(c.Http, "tfs/" + c.Collection.Name)}/{c.Project.Name}/_build/results?buildId={b.Id}" } },
    };

    private static object DefinitionJson(Definition d) => new { id = d.Id, name = d.Name, path = d.Path ?? "\\", uri = $"vstfs:///Build/Definition/{d.Id}", type = "build" };

    private static int DefinitionId(string uri) => int.TryParse(uri?[(uri.LastIndexOf('/') + 1)..], out var id) ? id : 0;

    private static object Identity(string login) => User(login) is { } u ? new { id = u.Id, displayName = u.Name, uniqueName = u.Login } : null;

    private static TfsUser User(string login) => state.Users.FirstOrDefault(u => Same(u.Login, login));

    private static object Values<T>(IEnumerable<T> values)
    {
        var list = values.ToList();
        return new { count = list.Count, value = list };
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private sealed record Call(HttpContext Http, TfsUser User, Collection Collection, Project Project, JsonNode Body)
    {
        public string Query(string name) => Http.Request.Query[name].FirstOrDefault();

        public int Top => int.TryParse(Query("$top"), out var top) ? top : int.MaxValue;
    }

    private sealed record TfsState(List<TfsUser> Users, List<Collection> Collections);

    private sealed record TfsUser(Guid Id, string Login, string Name, string Email, string Password, string Token);

    private sealed record Collection(string Name, string Version, Guid InstanceId, List<Project> Projects)
    {
        public int LastBuildId { get; set; }
        public bool Is2013 => Version == "2013";
    }

    private sealed record Project(string Name, Guid Id, List<Definition> Definitions, List<Build> Builds, List<Query> Queries, List<WorkItem> WorkItems, List<Repository> Repositories);

    /// <summary>
    /// A build definition; Branch is where a queued build runs.
    /// </summary>
    private sealed record Definition(int Id, string Name, string Path, string Branch);

    /// <summary>
    /// Status: notStarted, inProgress or completed; Result (when completed): succeeded, partiallySucceeded,
    /// failed or canceled; By: a user's login.
    /// </summary>
    private sealed record Build(int Id, int Definition, string Branch, string Status, string Result, string By, DateTime? QueueTime, DateTime? StartTime, DateTime? FinishTime);

    /// <summary>
    /// A flat query for the project's work items of Type (all without one).
    /// </summary>
    private sealed record Query(Guid Id, string Name, string Folder, string Type);

    private sealed record WorkItem(int Id, int Rev, string Type, string Title, string ChangedBy, DateTime? Changed);

    private sealed record Repository(string Name, List<PullRequest> PullRequests);

    /// <summary>
    /// Reviewers: login to vote (10 approved, 5 with suggestions, 0 none, -5 waiting, -10 rejected).
    /// </summary>
    private sealed record PullRequest(int Id, string Title, string Status, string CreatedBy, DateTime? Created, Dictionary<string, int> Reviewers);

    private sealed record AddedBuild(string Collection, string Project, Build Build);
}
