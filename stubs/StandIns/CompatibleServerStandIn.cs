// Stand-in for a JalriVan-compatible server (the Jalrivan protocol v1.0 that Web.Services.JalrivanProtocol.
// CompatibleServerAdapter speaks), one per server of data/protocol.json at /protocol/{id} (the connection's
// URL). A user signs in with a Bearer token or Basic id:password. A "basic" server answers GET with its
// whole state; a "dynamic" one answers GET with its definitions and POST {"id","spaces":[{"id",
// "buildDefinitions":[{"id"}]}]} with the state of those definitions. Every answer carries an ETag
// computed from it, and is 304 when the request names that ETag. POST
// /standin/protocol/{id}/{space}/{definition}/{branch}/builds adds a build (the protocol has no way to
// start one).
using Newtonsoft.Json.Linq;

namespace StandIns;

public static class CompatibleServerStandIn
{
    private const string Protocol = "https://cib-protocol.example/protocol/v1.0/";
    private static readonly List<JObject> Servers = Hosted.Seed<List<JObject>>("protocol", Hosted.CamelCase);

    public static void MapCompatibleServerStandIn(this WebApplication app)
    {
        app.MapGet("/protocol/{id}", (HttpRequest request, string id) => Reply(request, id, null));
        app.MapPost("/protocol/{id}", async (HttpRequest request, string id) => Reply(request, id, await Hosted.Body<JObject>(request, Hosted.CamelCase) ?? new JObject()));

        // Test control, not part of the protocol.
        app.MapPost("/standin/protocol/{id}/{space}/{definition}/{branch}/builds", async (HttpRequest request, string id, string space, string definition, string branch) =>
        {
            var build = await Hosted.Body<JObject>(request, Hosted.CamelCase);
            lock (Servers)
            {
                var branches = (JArray)(Servers.Single(s => (string)s["id"] == id)["spaces"].Single(s => (string)s["id"] == space)["buildDefinitions"]
                    .Single(d => (string)d["id"] == definition)["branches"] ??= new JArray());
                var builds = (JArray)(branches.FirstOrDefault(b => (string)b["id"] == branch) ?? Added(branches, new JObject { ["id"] = branch, ["builds"] = new JArray() }))["builds"];
                builds.Add(build);
                return Hosted.Json(build, Hosted.CamelCase);
            }
        });
    }

    private static JToken Added(JArray array, JToken item)
    {
        array.Add(item);
        return item;
    }

    private static IResult Reply(HttpRequest request, string id, JObject stateRequest)
    {
        lock (Servers)
        {
            var server = Servers.FirstOrDefault(s => (string)s["id"] == id);
            var (token, basic) = (Hosted.Credential(request, "Bearer"), Hosted.Credential(request, "Basic"));
            var user = server?["users"].FirstOrDefault(u => (token != null && (string)u["token"] == token) || (basic != null && basic == $"{u["id"]}:{u["password"]}"));
            if (server == null || user == null)
            {
                return Hosted.Json(new { Message = server == null ? "No such server" : "Sign in first" }, Hosted.CamelCase,
                    server == null ? StatusCodes.Status404NotFound : StatusCodes.Status401Unauthorized);
            }

            var dynamic = (bool?)server["dynamic"] == true;
            if (stateRequest != null && !dynamic)
            {
                return Results.StatusCode(StatusCodes.Status405MethodNotAllowed);
            }

            return Hosted.Tagged(request, new JObject
            {
                ["protocol"] = Protocol + (dynamic ? "dynamic" : "basic"), ["id"] = id, ["name"] = server["name"], ["webUrl"] = Hosted.Base(request, "/protocol/" + id),
                ["serverVersion"] = server["serverVersion"], ["canDetectUsers"] = true, ["currentUser"] = new JObject { ["id"] = user["id"], ["name"] = user["name"] },
                ["spaces"] = Spaces(server, dynamic, stateRequest),
            }, Hosted.CamelCase);
        }
    }

    /// <summary>
    /// A basic server's spaces as they are; a dynamic one's without builds (GET) or with only the
    /// requested definitions (POST).
    /// </summary>
    private static JToken Spaces(JObject server, bool dynamic, JObject stateRequest)
    {
        var spaces = server["spaces"].DeepClone();
        foreach (var space in dynamic ? spaces : new JArray())
        {
            var requested = stateRequest?["spaces"]?.FirstOrDefault(s => (string)s["id"] == (string)space["id"])?["buildDefinitions"]?.Select(d => (string)d["id"]).ToList() ?? [];
            foreach (var definition in space["buildDefinitions"].Cast<JObject>().ToList())
            {
                if (stateRequest == null)
                {
                    definition.Remove("branches");
                }
                else if (!requested.Contains((string)definition["id"]))
                {
                    definition.Remove();
                }
            }
        }

        return spaces;
    }
}
