// Stand-in for the Jira REST API (Server and Cloud) as Web.Services.Jira.JiraAdapter calls it, under
// /jira/ (the connection's server URL). A user signs in with Basic name:password or a Bearer token;
// serverInfo is open to all. Filters are the user's favourites (filter/search, paged, and
// filter/favourite); a filter holds the issues of its project. Search by "filter=<id>" is served as the
// deployment type says: Server answers rest/api/2/search and 404 at rest/api/3/search/jql, Cloud
// answers rest/api/3/search/jql and 410 at the removed rest/api/2/search. Users, filters and issues
// are those of data/jira.json; POST /standin/jira/issues adds or replaces an issue, POST
// /standin/jira/serverInfo replaces the server info (version, deployment type).
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace StandIns;

public static class JiraStandIn
{
    private static readonly State Data = Hosted.Seed<State>("jira", Hosted.CamelCase);

    /// <summary>
    /// Jira's JSON: its dates (all UTC here) are written as 2025-03-01T09:00:00.000+0000.
    /// </summary>
    private static readonly JsonSerializerSettings Json = new(Hosted.CamelCase) { DateFormatString = "yyyy-MM-dd'T'HH:mm:ss.fff'+0000'" };

    public static void MapJiraStandIn(this WebApplication app)
    {
        var api = app.MapGroup("/jira/rest/api");
        api.MapGet("/2/serverInfo", (HttpRequest request) => Reply(request, _ => new
        {
            BaseUrl = Hosted.Base(request, "/jira"), Data.ServerInfo.Version, Data.ServerInfo.VersionNumbers, Data.ServerInfo.DeploymentType, ServerTitle = "Jira",
        }, anonymous: true));
        api.MapGet("/2/myself", (HttpRequest request) => Reply(request, Person));
        api.MapGet("/2/filter/favourite", (HttpRequest request) => Reply(request, user => Favourites(user).Select(f => new { f.Id, f.Name })));
        api.MapGet("/2/filter/search", (HttpRequest request, int? startAt, int? maxResults) => Reply(request, user =>
        {
            var (all, skip) = (Favourites(user), startAt ?? 0);
            var page = all.Skip(skip).Take(maxResults ?? 50).Select(f => new { f.Id, f.Name }).ToList();
            return new { StartAt = skip, MaxResults = maxResults ?? 50, Total = all.Count, IsLast = skip + page.Count >= all.Count, Values = page };
        }));
        api.MapGet("/2/search", (HttpRequest request) => Reply(request, _ => Cloud
            ? Hosted.Json(new { ErrorMessages = new[] { "The requested API has been removed. Please migrate to the /rest/api/3/search/jql API." } }, Hosted.CamelCase, StatusCodes.Status410Gone)
            : Search(request, issues => new { StartAt = 0, MaxResults = issues.Count, Total = issues.Count, Issues = issues })));
        api.MapGet("/3/search/jql", (HttpRequest request) => Reply(request, _ => Cloud ? Search(request, issues => new { Issues = issues, IsLast = true }) : null));

        // Test controls, not part of Jira.
        app.MapPost("/standin/jira/issues", async (HttpRequest request) =>
        {
            var issue = await Hosted.Body<Issue>(request, Hosted.CamelCase);
            lock (Data)
            {
                issue.Updated ??= DateTime.UtcNow;
                Data.Issues.RemoveAll(i => i.Key == issue.Key);
                Data.Issues.Add(issue);
                return Hosted.Json(issue, Hosted.CamelCase);
            }
        });
        app.MapPost("/standin/jira/serverInfo", async (HttpRequest request) =>
        {
            var info = await Hosted.Body<ServerInfo>(request, Hosted.CamelCase);
            lock (Data)
            {
                return Hosted.Json(Data.ServerInfo = info, Hosted.CamelCase);
            }
        });
    }

    private static bool Cloud => string.Equals(Data.ServerInfo.DeploymentType, "Cloud", StringComparison.OrdinalIgnoreCase);

    private static IResult Reply(HttpRequest request, Func<User, object> answer, bool anonymous = false)
    {
        lock (Data)
        {
            var (token, basic) = (Hosted.Credential(request, "Bearer"), Hosted.Credential(request, "Basic"));
            var user = Data.Users.FirstOrDefault(u => (token != null && u.Token == token) || (basic != null && basic == u.Name + ":" + u.Password));
            return Hosted.Answer(user ?? (anonymous ? new User() : null), answer, Json, StatusCodes.Status401Unauthorized,
                new { ErrorMessages = new[] { "You are not authenticated. Authentication required to perform this operation." } },
                new { ErrorMessages = new[] { "Not found" } });
        }
    }

    private static List<Filter> Favourites(User user) => Data.Filters.Where(f => f.FavouriteOf.Contains(user.Name)).ToList();

    private static object Person(User user) => user == null ? null : new { user.Name, user.Key, user.AccountId, user.EmailAddress, user.DisplayName, Active = true };

    private static User UserNamed(string name) => Data.Users.FirstOrDefault(u => u.Name == name);

    /// <summary>
    /// The issues of the filter that the jql "filter=<id>" names, newest change first, with the fields
    /// asked for and, when expand names it, the changelog.
    /// </summary>
    private static object Search(HttpRequest request, Func<List<object>, object> page)
    {
        var id = Regex.Match(request.Query["jql"].ToString(), @"^\s*filter\s*=\s*(\w+)\s*$").Groups[1].Value;
        var filter = Data.Filters.FirstOrDefault(f => f.Id == id);
        if (filter == null)
        {
            return Hosted.Json(new { ErrorMessages = new[] { $"The value '{id}' does not exist for the field 'filter'." } }, Hosted.CamelCase, StatusCodes.Status400BadRequest);
        }

        var fields = request.Query["fields"].ToString().Split(',');
        var changelog = request.Query["expand"].ToString().Split(',').Contains("changelog");
        var maxResults = int.TryParse(request.Query["maxResults"], out var max) ? max : 50;
        return page(Data.Issues.Where(i => i.Key.StartsWith(filter.Project + "-")).OrderByDescending(i => i.Updated).Take(maxResults).Select(i => (object)new
        {
            i.Key,
            Fields = new Dictionary<string, object> { ["summary"] = i.Summary, ["updated"] = i.Updated, ["creator"] = Person(UserNamed(i.Creator)) }
                .Where(f => fields.Contains(f.Key)).ToDictionary(),
            Changelog = changelog ? new { Histories = i.History.Select(h => new { Author = Person(UserNamed(h.Author)), h.Created }) } : null,
        }).ToList());
    }

    private sealed class State
    {
        public ServerInfo ServerInfo { get; set; }
        public List<User> Users { get; set; } = new();
        public List<Filter> Filters { get; set; } = new();
        public List<Issue> Issues { get; set; } = new();
    }

    private sealed record ServerInfo(string Version, int[] VersionNumbers, string DeploymentType);

    private sealed class User
    {
        public string Name { get; set; }
        public string Key { get; set; }
        public string AccountId { get; set; }
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
    }

    /// <summary>
    /// A filter selects the issues of one project (keys "PROJECT-n").
    /// </summary>
    private sealed record Filter(string Id, string Name, string Project, List<string> FavouriteOf);

    private sealed class Issue
    {
        public string Key { get; set; }
        public string Summary { get; set; }
        public string Creator { get; set; }
        public DateTime? Updated { get; set; }
        public List<History> History { get; set; } = new();
    }

    private sealed record History(string Author, DateTime Created);
}
