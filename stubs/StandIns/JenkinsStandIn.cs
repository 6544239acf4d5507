// Stand-in for Jenkins, as Web/Services/Jenkins/JenkinsAdapter calls it, under /jenkins/: the root page with
// its X-Jenkins and X-Instance-Identity headers, api/json (views; jobs, folders and multibranch jobs with
// their builds) and job/A/job/B/api/json, both cut to their `tree` filter, me/api/json,
// crumbIssuer/api/json, and POST job/.../build (with the crumb) that starts a build.
// Auth: Basic with a user's id and password or API token, a wrong one 401; without credentials reads are
// anonymous when "anonymousRead" is set, else 403, and only a user starts a build.
// State: data/jenkins.json; POST /standin/jenkins/builds {"job":"folder/job","build":{...}} adds a build (to
// the job of build.branch under a multibranch job); a build the program starts stays running.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIns;

public static class JenkinsStandIn
{
    private static readonly string Salt = Guid.NewGuid().ToString("N");
    private static JenkinsState state;

    public static void MapJenkins(this WebApplication app)
    {
        state = CiStandIns.Seed<JenkinsState>(app, "jenkins");
        Number(state.Jobs, null);
        app.Map("/jenkins/{**path}", Serve);

        // Test control, not part of Jenkins.
        app.MapPost("/standin/jenkins/builds", async (HttpContext http) =>
        {
            var added = await CiStandIns.Body<AddedBuild>(http);
            lock (state)
            {
                var (jobs, job, parent) = (state.Jobs, (Job)null, (Job)null);
                foreach (var name in added.Job.Split('/'))
                {
                    (parent, job) = (job, jobs?.FirstOrDefault(j => j.Name == name));
                    jobs = job?.Jobs;
                }

                if (job?.Kind == "multibranch")
                {
                    parent = job;
                    job = job.Jobs.FirstOrDefault(j => j.Name == added.Build.Branch);
                    if (job == null)
                    {
                        parent.Jobs.Add(job = new Job(added.Build.Branch, null, null, null));
                    }
                }

                return job == null || !Buildable(job) ? Results.NotFound() : CiStandIns.Json(new { number = Add(job, parent, added.Build, DateTime.UtcNow).Number });
            }
        });
    }

    private static IResult Serve(HttpContext http)
    {
        var basic = CiStandIns.Basic(http);
        var user = basic is { } b ? state.Users.FirstOrDefault(u => u.Id == b.User && (b.Password == u.Password || b.Password == u.ApiToken)) : null;
        if (basic != null && user == null)
        {
            return CiStandIns.Unauthorized(http, "Jenkins");
        }

        http.Response.Headers["X-Jenkins"] = state.Version;
        http.Response.Headers["X-Instance-Identity"] = state.Identity;
        if (user == null && !state.AnonymousRead)
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }

        lock (state)
        {
            // The path keeps %2F escaped, so a branch job's name ("feature%2Fx") stays one segment.
            var segments = http.Request.Path.Value!["/jenkins".Length..].Split('/', StringSplitOptions.RemoveEmptyEntries);
            var (url, jobs, job, parent, i) = (CiStandIns.Root(http, "jenkins/"), state.Jobs, (Job)null, (Job)null, 0);
            for (; i + 1 < segments.Length && segments[i] == "job"; i += 2)
            {
                (parent, job) = (job, jobs?.FirstOrDefault(j => Name(j, job) == segments[i + 1]));
                if (job == null)
                {
                    return Results.NotFound();
                }

                (url, jobs) = (url + "job/" + Uri.EscapeDataString(Name(job, parent)) + "/", job.Jobs);
            }

            var tree = http.Request.Query["tree"].FirstOrDefault();
            return (string.Join('/', segments[i..]), http.Request.Method, job) switch
            {
                ("", "GET", null) => Results.Content("<html><body>Jenkins stand-in</body></html>", "text/html"),
                ("api/json", "GET", null) => CiStandIns.Json(Select(ServerNode(url), tree)),
                ("api/json", "GET", _) => CiStandIns.Json(Select(JobNode(job, parent, url), tree)),
                ("me/api/json", "GET", null) => CiStandIns.Json(new { _class = "hudson.model.User", id = user?.Id ?? "anonymous", fullName = user?.FullName ?? "anonymous" }),
                ("crumbIssuer/api/json", "GET", null) => CiStandIns.Json(new { _class = "hudson.security.csrf.DefaultCrumbIssuer", crumb = Crumb(user), crumbRequestField = "Jenkins-Crumb" }),
                ("build", "POST", { } buildable) when Buildable(buildable) => Start(http, user, buildable, parent),
                _ => Results.NotFound(),
            };
        }
    }

    /// <summary>
    /// Starts a build of the job for the user (its branch is the branch job's, or the last build's), when
    /// the request carries the user's crumb.
    /// </summary>
    private static IResult Start(HttpContext http, JenkinsUser user, Job job, Job parent)
    {
        if (user == null || http.Request.Headers["Jenkins-Crumb"] != Crumb(user))
        {
            return Results.Text("No valid crumb was included in the request", statusCode: StatusCodes.Status403Forbidden);
        }

        var build = Add(job, parent, new JenkinsBuild(0, null, job.Builds.LastOrDefault()?.Branch, user.Id, 0, 0), DateTime.UtcNow);
        http.Response.Headers.Location = CiStandIns.Root(http, $"jenkins/queue/item/{build.Number}/");
        return Results.StatusCode(StatusCodes.Status201Created);
    }

    /// <summary>
    /// Adds a build with the job's next number, started at start and (when it has a result) lasting 90 s.
    /// </summary>
    private static JenkinsBuild Add(Job job, Job parent, JenkinsBuild build, DateTime start)
    {
        var added = build with
        {
            Number = job.Builds.Select(b => b.Number).DefaultIfEmpty().Max() + 1,
            Branch = parent?.Kind == "multibranch" ? job.Name : build.Branch,
            Timestamp = new DateTimeOffset(start).ToUnixTimeMilliseconds(),
            Duration = build.Result == null ? 0 : 90_000,
        };
        job.Builds.Add(added);
        return added;
    }

    private static void Number(List<Job> jobs, Job parent)
    {
        foreach (var job in jobs ?? [])
        {
            var seeded = job.Builds.ToList();
            job.Builds.Clear();
            seeded.ForEach(b => Add(job, parent, b, DateTime.UtcNow.AddHours(job.Builds.Count - seeded.Count)));
            Number(job.Jobs, job);
        }
    }

    private static string Crumb(JenkinsUser user) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + (user?.Id ?? "anonymous")))).ToLowerInvariant();

    private static bool Buildable(Job job) => job.Kind is not ("folder" or "multibranch");

    /// <summary>
    /// A multibranch job's branch jobs are named by their escaped branch ("feature%2Fx").
    /// </summary>
    private static string Name(Job job, Job parent) => parent?.Kind == "multibranch" ? Uri.EscapeDataString(job.Name) : job.Name;

    private static JsonObject ServerNode(string url) => new()
    {
        ["_class"] = "hudson.model.Hudson",
        ["url"] = url,
        ["views"] = new JsonArray(new JsonObject { ["_class"] = "hudson.model.AllView", ["name"] = "all", ["url"] = url }),
        ["jobs"] = new JsonArray(state.Jobs.Select(j => (JsonNode)JobNode(j, null, $"{url}job/{Uri.EscapeDataString(j.Name)}/")).ToArray()),
    };

    private static JsonObject JobNode(Job job, Job parent, string url)
    {
        var node = new JsonObject
        {
            ["_class"] = job.Kind switch
            {
                "folder" => "com.cloudbees.hudson.plugins.folder.Folder",
                "multibranch" => "org.jenkinsci.plugins.workflow.multibranch.WorkflowMultiBranchProject",
                _ => parent?.Kind == "multibranch" ? "org.jenkinsci.plugins.workflow.job.WorkflowJob" : "hudson.model.FreeStyleProject",
            },
            ["name"] = Name(job, parent),
            ["displayName"] = job.Name,
            ["url"] = url,
            ["buildable"] = Buildable(job),
        };
        if (job.Jobs != null)
        {
            node["jobs"] = new JsonArray(job.Jobs.Select(j => (JsonNode)JobNode(j, job, $"{url}job/{Uri.EscapeDataString(Name(j, job))}/")).ToArray());
        }

        if (Buildable(job))
        {
            node["builds"] = new JsonArray(job.Builds.OrderByDescending(b => b.Number).Select(b => (JsonNode)BuildNode(b, url)).ToArray());
        }

        return node;
    }

    private static JsonObject BuildNode(JenkinsBuild build, string jobUrl)
    {
        var user = state.Users.FirstOrDefault(u => u.Id == build.By);
        var cause = user == null
            ? new JsonObject { ["_class"] = "hudson.triggers.SCMTrigger$SCMTriggerCause", ["shortDescription"] = "Started by an SCM change" }
            : new JsonObject { ["_class"] = "hudson.model.Cause$UserIdCause", ["shortDescription"] = "Started by user " + user.FullName, ["userId"] = user.Id, ["userName"] = user.FullName };
        var revision = build.Branch == null
            ? new JsonObject()
            : new JsonObject
            {
                ["_class"] = "hudson.plugins.git.util.BuildData",
                ["lastBuiltRevision"] = new JsonObject { ["branch"] = new JsonArray(new JsonObject { ["name"] = "refs/remotes/origin/" + build.Branch }) },
            };
        return new JsonObject
        {
            ["_class"] = "hudson.model.FreeStyleBuild",
            ["number"] = build.Number,
            ["result"] = build.Result,
            ["building"] = build.Result == null,
            ["url"] = $"{jobUrl}{build.Number}/",
            ["timestamp"] = build.Timestamp,
            ["duration"] = build.Duration,
            ["executor"] = build.Result == null ? new JsonObject { ["_class"] = "hudson.model.Executor" } : null,
            ["culprits"] = new JsonArray(),
            ["changeSet"] = new JsonObject { ["_class"] = "hudson.scm.EmptyChangeLogSet", ["items"] = new JsonArray() },
            ["actions"] = new JsonArray(new JsonObject { ["_class"] = "hudson.model.CauseAction", ["causes"] = new JsonArray(cause) }, revision),
        };
    }

    /// <summary>
    /// Cuts node to a Jenkins tree filter such as "jobs[name,builds[number,result]{0,5}]": the named
    /// properties (and _class), each cut to its own [..] and, for an array, to its {from,to} range.
    /// </summary>
    private static JsonNode Select(JsonNode node, string tree)
    {
        if (tree == null)
        {
            return node.DeepClone();
        }

        if (node is JsonArray array)
        {
            return new JsonArray(array.Select(e => Select(e, tree)).ToArray());
        }

        if (node is not JsonObject obj)
        {
            return node?.DeepClone();
        }

        var result = new JsonObject();
        foreach (var (name, sub, range) in Fields(tree).Prepend(("_class", null, null)).Where(f => obj.ContainsKey(f.Name)).DistinctBy(f => f.Name))
        {
            var value = obj[name];
            if (value is JsonArray items && range != null)
            {
                var bounds = range.Split(',');
                var from = int.Parse(bounds[0]);
                var to = bounds.Length == 1 ? from + 1 : bounds[1] == "" ? items.Count : int.Parse(bounds[1]);
                value = new JsonArray(items.Skip(from).Take(to - from).Select(e => e?.DeepClone()).ToArray());
            }

            result[name] = sub == null ? value?.DeepClone() : Select(value, sub);
        }

        return result;
    }

    /// <summary>
    /// The top-level fields of a tree filter: name, the filter in its [..] and the range in its {..}.
    /// </summary>
    private static IEnumerable<(string Name, string Sub, string Range)> Fields(string tree) => CiStandIns.TopLevelItems(tree).Select(item =>
    {
        var (open, nameEnd) = (item.IndexOf('['), item.IndexOfAny(['[', '{']));
        return (nameEnd < 0 ? item : item[..nameEnd],
            open < 0 ? null : item[(open + 1)..item.LastIndexOf(']')],
            item.EndsWith('}') ? item[(item.LastIndexOf('{') + 1)..^1] : null);
    });

    private sealed record JenkinsState(string Version, string Identity, bool AnonymousRead, List<JenkinsUser> Users, List<Job> Jobs);

    private sealed record JenkinsUser(string Id, string FullName, string Password, string ApiToken);

    /// <summary>
    /// Kind: folder, multibranch (its jobs are its branches, named by branch) or none (a job that builds).
    /// </summary>
    private sealed record Job(string Name, string Kind, List<Job> Jobs, List<JenkinsBuild> Builds)
    {
        public List<Job> Jobs { get; } = Jobs ?? (Kind is "folder" or "multibranch" ? [] : null);
        public List<JenkinsBuild> Builds { get; } = Builds ?? [];
    }

    /// <summary>
    /// Result: SUCCESS, UNSTABLE, FAILURE, ABORTED or NOT_BUILT, null while it runs; By: a user's id;
    /// Timestamp and Duration in ms, as Jenkins sends them.
    /// </summary>
    private sealed record JenkinsBuild(int Number, string Result, string Branch, string By, long Timestamp, long Duration);

    private sealed record AddedBuild(string Job, JenkinsBuild Build);
}
