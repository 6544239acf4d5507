// Stand-in for GitLab's GraphQL API (gitlab.com/api/graphql) as Web.Services.Gitlab.GitlabAdapter calls it,
// under /gitlab/ (the connection's server URL): queries by GET ?query= (answered with an ETag, and 304
// when the caller holds it) or POST, the mutation pipelineRetry by POST. A Bearer token names the user.
// The graph is computed from data/gitlab.json and POST /standin/gitlab/projects/{id}/pipelines: metadata,
// currentUser, projects (the user's, paged by first/after) with their pipelines (newest first), and
// user(id:) with its assigned, review-requested and authored merge requests (filtered by state, sorted by
// sort). A query may select only fields that the graph has; a retried pipeline is pending again.
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns;

public static class GitlabStandIn
{
    private static readonly State Data = Hosted.Seed<State>("gitlab", Hosted.CamelCase);

    public static void MapGitlabStandIn(this WebApplication app)
    {
        app.MapGet("/gitlab/api/graphql", (HttpRequest request, string query) => Run(request, query, byGet: true));
        app.MapPost("/gitlab/api/graphql", async (HttpRequest request) => Run(request, (await Hosted.Body<JObject>(request, Hosted.CamelCase))?["query"]?.ToString(), byGet: false));

        // Test control, not part of GitLab: adds a pipeline to a project; the stand-in numbers it.
        app.MapPost("/standin/gitlab/projects/{id:int}/pipelines", async (HttpRequest request, int id) =>
        {
            var pipeline = await Hosted.Body<Pipeline>(request, Hosted.CamelCase);
            lock (Data)
            {
                pipeline.Id = Data.Projects.SelectMany(p => p.Pipelines).Select(p => p.Id).DefaultIfEmpty().Max() + 1;
                Data.Projects.Single(p => p.Id == id).Pipelines.Add(pipeline);
                return Hosted.Json(pipeline, Hosted.CamelCase);
            }
        });
    }

    private static IResult Run(HttpRequest request, string text, bool byGet)
    {
        lock (Data)
        {
            var user = Data.Users.FirstOrDefault(u => u.Token == Hosted.Credential(request, "Bearer"));
            if (user == null)
            {
                return Hosted.Json(new { Errors = new[] { new { Message = "Invalid token" } } }, Hosted.CamelCase, StatusCodes.Status401Unauthorized);
            }

            try
            {
                var (operation, selection, fragments) = Parse(text);
                if (operation == "mutation" && byGet)
                {
                    throw new InvalidOperationException("Mutations are forbidden in GET requests");
                }

                var reply = new { Data = Select(operation == "mutation" ? Mutate(user, selection) : Graph(user, Hosted.Base(request, "/gitlab/")), selection, fragments) };
                return byGet ? Hosted.Tagged(request, reply, Hosted.CamelCase) : Hosted.Json(reply, Hosted.CamelCase);
            }
            catch (Exception e) when (e is InvalidOperationException or KeyNotFoundException or JsonException)
            {
                return Hosted.Json(new { Errors = new[] { new { e.Message } } }, Hosted.CamelCase);
            }
        }
    }

    /// <summary>
    /// Everything the user may query, as JSON; user(id:) is the map of users by global id.
    /// </summary>
    private static JObject Graph(User user, string web)
    {
        var projects = Data.Projects.Where(p => p.Members.Contains(user.Id)).ToList();
        JObject Project(Project p) => new() { ["id"] = Gid("Project", p.Id), ["name"] = p.Name, ["fullPath"] = p.FullPath, ["webUrl"] = web + p.FullPath };
        JObject WithPipelines(Project p) => new(Project(p)) { ["pipelines"] = Connection(p.Pipelines.OrderByDescending(x => x.Id).Select(x => Node(x, Person(x.User)))) };
        JObject MergeRequest(MergeRequest m) => new()
        {
            ["iid"] = m.Iid.ToString(), ["title"] = m.Title, ["state"] = m.State, ["createdAt"] = m.CreatedAt, ["updatedAt"] = m.UpdatedAt,
            ["upvotes"] = m.Upvotes, ["downvotes"] = m.Downvotes, ["author"] = Person(m.Author), ["reviewers"] = Connection(m.Reviewers.Select(Person)),
            ["project"] = Project(Data.Projects.Single(p => p.Id == m.Project)),
            ["webUrl"] = web + Data.Projects.Single(p => p.Id == m.Project).FullPath + "/-/merge_requests/" + m.Iid,
        };
        JObject MergeRequests(Func<MergeRequest, bool> filter) => Connection(Data.MergeRequests.Where(m => projects.Any(p => p.Id == m.Project) && filter(m)).Select(MergeRequest));
        return new JObject
        {
            ["metadata"] = new JObject { ["version"] = Data.Version },
            ["currentUser"] = Person(user.Id),
            ["projects"] = Connection(projects.Select(WithPipelines)),
            ["user"] = new JObject(Data.Users.Select(u => new JProperty(Gid("User", u.Id), new JObject(Person(u.Id))
            {
                ["assignedMergeRequests"] = MergeRequests(m => m.Assignees.Contains(u.Id)),
                ["reviewRequestedMergeRequests"] = MergeRequests(m => m.Reviewers.Contains(u.Id)),
                ["authoredMergeRequests"] = MergeRequests(m => m.Author == u.Id),
            }))),
        };
    }

    private static JObject Node(Pipeline pipeline, JObject user) => new()
    {
        ["id"] = Gid("Ci::Pipeline", pipeline.Id), ["status"] = pipeline.Status, ["ref"] = pipeline.Ref,
        ["startedAt"] = pipeline.StartedAt, ["finishedAt"] = pipeline.FinishedAt, ["user"] = user,
    };

    private static JObject Person(int id) =>
        Data.Users.FirstOrDefault(u => u.Id == id) is { } u ? new JObject { ["id"] = Gid("User", u.Id), ["name"] = u.Name, ["username"] = u.Username } : null;

    private static JObject Connection(IEnumerable<JObject> nodes) => new() { ["nodes"] = new JArray(nodes) };

    private static string Gid(string type, int id) => $"gid://gitlab/{type}/{id}";

    /// <summary>
    /// pipelineRetry(input:{id}): a pipeline of one of the user's projects is pending again.
    /// </summary>
    private static JObject Mutate(User user, List<Field> selection)
    {
        var result = new JObject();
        foreach (var field in selection)
        {
            var id = field.Name == "pipelineRetry" ? field.Args.GetValueOrDefault("input")?["id"]?.ToString() : throw new KeyNotFoundException($"Field '{field.Name}' doesn't exist on type 'Mutation'");
            var pipeline = Data.Projects.Where(p => p.Members.Contains(user.Id)).SelectMany(p => p.Pipelines).FirstOrDefault(p => Gid("Ci::Pipeline", p.Id) == id)
                           ?? throw new KeyNotFoundException("The resource that you are attempting to access does not exist or you don't have permission to perform this action");
            (pipeline.Status, pipeline.StartedAt, pipeline.FinishedAt) = ("PENDING", null, null);
            result[field.Name] = new JObject { ["pipeline"] = Node(pipeline, Person(pipeline.User)), ["errors"] = new JArray() };
        }

        return result;
    }

    /// <summary>
    /// The selected fields of value. A field's arguments: id picks from a map by id; on a connection,
    /// first/after page it, sort orders it (CREATED_ASC, UPDATED_DESC, ...) and any other argument that
    /// its nodes have as a field keeps the nodes with that value.
    /// </summary>
    private static JToken Select(JToken value, List<Field> selection, Dictionary<string, List<Field>> fragments)
    {
        if (selection == null || value is not (JObject or JArray))
        {
            return value;
        }

        if (value is JArray items)
        {
            return new JArray(items.Select(item => Select(item, selection, fragments)));
        }

        var result = new JObject();
        foreach (var field in selection.SelectMany(f => f.Name.StartsWith("...") ? fragments[f.Name[3..]] : [f]))
        {
            var child = ((JObject)value).TryGetValue(field.Name, out var found) ? found : throw new KeyNotFoundException($"Field '{field.Name}' doesn't exist");
            result[field.Name] = Select(Apply(child, field.Args), field.Selection, fragments);
        }

        return result;
    }

    private static JToken Apply(JToken value, Dictionary<string, JToken> args)
    {
        if (value is not JObject map)
        {
            return value;
        }

        if (args.TryGetValue("id", out var id))
        {
            return map[id.ToString()];
        }

        if (map["nodes"] is not JArray nodes)
        {
            return value;
        }

        IEnumerable<JToken> kept = nodes;
        foreach (var (name, arg) in args.Where(a => a.Key is not ("first" or "after")))
        {
            var sort = name == "sort" ? arg.ToString().Split('_') : null;
            kept = sort != null
                ? sort[1] == "DESC" ? kept.OrderByDescending(n => (DateTime?)n[sort[0].ToLower() + "At"]) : kept.OrderBy(n => (DateTime?)n[sort[0].ToLower() + "At"])
                : kept.Where(n => n[name] == null || string.Equals(n[name].ToString(), arg.ToString(), StringComparison.OrdinalIgnoreCase));
        }

        var all = kept.ToList();
        var skip = args.TryGetValue("after", out var after) ? int.Parse(after.ToString()) : 0;
        var page = all.Skip(skip).Take(args.TryGetValue("first", out var first) ? (int)first : 100).ToList();
        return new JObject
        {
            ["nodes"] = new JArray(page),
            ["pageInfo"] = new JObject { ["endCursor"] = (skip + page.Count).ToString(), ["hasNextPage"] = skip + page.Count < all.Count },
        };
    }

    private sealed record Field(string Name, Dictionary<string, JToken> Args, List<Field> Selection);

    /// <summary>
    /// The operation ("query" or "mutation"), its selection and the named fragments of a GraphQL
    /// document: fields with arguments and selections, and fragment spreads (no aliases, variables or
    /// directives).
    /// </summary>
    private static (string, List<Field>, Dictionary<string, List<Field>>) Parse(string text)
    {
        var tokens = new Queue<string>(Regex.Matches(text ?? "", "\"(?:\\\\.|[^\"\\\\])*\"|\\.\\.\\.|[{}():]|[^\\s,{}():\"]+").Select(m => m.Value));
        var (operation, selection, fragments) = ("query", (List<Field>)null, new Dictionary<string, List<Field>>());
        while (tokens.Count > 0)
        {
            var word = tokens.Peek() == "{" ? "query" : tokens.Dequeue();
            if (word == "fragment")
            {
                var name = tokens.Dequeue();
                tokens.Dequeue();
                tokens.Dequeue();
                fragments[name] = Selection(tokens);
            }
            else if (word is "query" or "mutation")
            {
                operation = word;
                selection = tokens.Peek() == "{" ? Selection(tokens) : Selection(tokens, skipName: true);
            }
            else
            {
                throw new InvalidOperationException($"Unexpected '{word}'");
            }
        }

        return (operation, selection ?? throw new InvalidOperationException("No operation"), fragments);
    }

    private static List<Field> Selection(Queue<string> tokens, bool skipName = false)
    {
        if (skipName)
        {
            tokens.Dequeue();
        }

        Expect(tokens, "{");
        var fields = new List<Field>();
        while (tokens.Peek() != "}")
        {
            var name = tokens.Dequeue();
            name = name == "..." ? name + tokens.Dequeue() : name;
            var args = new Dictionary<string, JToken>();
            if (tokens.Peek() == "(")
            {
                tokens.Dequeue();
                while (tokens.Peek() != ")")
                {
                    args.Add(ArgumentName(tokens), Value(tokens));
                }

                tokens.Dequeue();
            }

            fields.Add(new Field(name, args, tokens.Peek() == "{" ? Selection(tokens) : null));
        }

        tokens.Dequeue();
        return fields;
    }

    private static string ArgumentName(Queue<string> tokens)
    {
        var name = tokens.Dequeue();
        Expect(tokens, ":");
        return name;
    }

    private static JToken Value(Queue<string> tokens)
    {
        var token = tokens.Dequeue();
        if (token == "{")
        {
            var value = new JObject();
            while (tokens.Peek() != "}")
            {
                value[ArgumentName(tokens)] = Value(tokens);
            }

            tokens.Dequeue();
            return value;
        }

        return token.StartsWith('"') ? new JValue(JsonConvert.DeserializeObject<string>(token)) : long.TryParse(token, out var number) ? new JValue(number) : new JValue(token);
    }

    private static void Expect(Queue<string> tokens, string token)
    {
        if (tokens.Dequeue() != token)
        {
            throw new InvalidOperationException($"Expected '{token}'");
        }
    }

    private sealed class State
    {
        public string Version { get; set; }
        public List<User> Users { get; set; } = new();
        public List<Project> Projects { get; set; } = new();
        public List<MergeRequest> MergeRequests { get; set; } = new();
    }

    private sealed class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public string Token { get; set; }
    }

    private sealed class Project
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FullPath { get; set; }
        public List<int> Members { get; set; } = new();
        public List<Pipeline> Pipelines { get; set; } = new();
    }

    private sealed class Pipeline
    {
        public int Id { get; set; }

        /// <summary>
        /// RUNNING, PENDING, SUCCESS, FAILED, CANCELED, ...
        /// </summary>
        public string Status { get; set; }
        public string Ref { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
        public int User { get; set; }
    }

    private sealed class MergeRequest
    {
        public int Project { get; set; }
        public int Iid { get; set; }
        public string Title { get; set; }
        public string State { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public int Upvotes { get; set; }
        public int Downvotes { get; set; }
        public int Author { get; set; }
        public List<int> Assignees { get; set; } = new();
        public List<int> Reviewers { get; set; } = new();
    }
}
