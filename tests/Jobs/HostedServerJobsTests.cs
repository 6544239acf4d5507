using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalrivan.Tests.Jobs;

/// <summary>
/// Connecting and monitoring the hosted servers through the program's forms and routes, the program
/// started as its README says with its Hosts pointed at the stand-ins of the class fixture.
/// </summary>
public class HostedServerJobsTests : IClassFixture<StandInsFixture>
{
    private readonly RunningProgram standIns;
    private readonly string url;

    public HostedServerJobsTests(StandInsFixture fixture)
    {
        standIns = fixture.StandIns;
        url = $"http://127.0.0.1:{standIns.Port}/";
    }

    private RunningProgram Start() => RunningProgram.Jalrivan(url, environment: new Dictionary<string, string>
    {
        ["Hosts__TravisOrgApiUrl"] = url + "travis-api/",
        ["Hosts__TravisComApiUrl"] = url + "travis-api/",
        ["Hosts__AppVeyorApiUrl"] = url + "appveyor/api/",
        ["Hosts__GithubApiUrl"] = url + "github",
        ["Hosts__OAuthBrokerUrl"] = url + "api/oauth/RequestAuthorization",
    });

    [Fact]
    public async Task TravisSignsInThroughGithubShowsTheFailedBuildNotifiesRestartsAcknowledgesAndHides()
    {
        using var program = Start();
        var (travis, progress) = await Connect(program, "travis", "travis", ("ServerType", "OpenSource"));
        var query = HttpUtility.ParseQueryString(progress.RequestMessage!.RequestUri!.Query);
        var signIn = query["openExternalUrl"];
        Assert.Contains(signIn, await progress.Content.ReadAsStringAsync());
        var signedIn = await program.Client.GetAsync(signIn);
        Assert.Equal("/Travis/AuthorizationComplete", signedIn.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Equal("{\"completed\":true}", await program.Client.GetStringAsync($"Workflow/WaitForCompletion?workflowId={query["workflowId"]}"));
        await TrackAll(program, travis);
        const string main = "travis/os/ann/BuildDefinitionSection/shop/main", pullRequest = main + "%20PR%234";
        var entities = await Entities(program);
        Assert.Equal(("Critical", "Failed"), Branch(entities, main));
        Assert.Contains(pullRequest, entities.Keys);
        Assert.Equal("ann/shop", (string)entities[main]["category"]);

        await Post("standin/travis/repos/ann/shop/builds", """{"branch":"main","state":"failed","committer_name":"Bob Fixer"}""");
        Assert.Equal("redCross", (string)(await Notified(program, main))["icon"]);
        (await program.Client.GetAsync($"servers/{travis}/QueueNewBuild?branchUri={Uri.EscapeDataString(main)}")).EnsureSuccessStatusCode();
        Assert.Equal("Queued", Branch(await Entities(program), main).Build);

        await Send(program, $"servers/{travis}/AcknowledgeEntities", new { entityUris = new[] { main } });
        await Send(program, $"servers/{travis}/HideEntity", new { entityUri = pullRequest });
        entities = await Entities(program);
        Assert.DoesNotContain(pullRequest, entities.Keys);
        Assert.True((bool)entities[main]["isAcknowledged"]);
    }

    [Fact]
    public async Task GithubConnectsAtAnApiAddressWithoutATrailingSlashShowsItsUserPullRequestsAndRunsByBranchAndRunsAgain()
    {
        using var program = Start();
        var (github, saved) = await Connect(program, "github", "github", ("Url", url + "github"), ("Token", "ghp_bob"));
        Assert.DoesNotContain("validation-summary-errors", await saved.Content.ReadAsStringAsync());
        await TrackAll(program, github);

        RunningProgram.WaitUntil(() => (string)Server(program).Result["state"]!["currentUser"]!["displayName"] == "Bob Fixer", TimeSpan.FromSeconds(30), "the GitHub user");
        const string ci = "github/github/github/BuildDefinitionSection/41/", release = "github/github/github/BuildDefinitionSection/42/main";
        var entities = await Entities(program);
        Assert.Equal(("Critical", "Failed"), Branch(entities, ci + "main"));
        Assert.Equal([(true, false), (false, true), (true, false)], new[] { "301/PullRequestSection/4", "301/PullRequestSection/5", "302/PullRequestSection/1" }
            .Select(p => ((bool)entities["github/github/" + p]["isIncoming"], (bool)entities["github/github/" + p]["isOutgoing"])));

        await Post("standin/github/repos/bob/tools/runs", """{"workflow_id":42,"head_branch":"main","status":"completed","conclusion":"failure","actor":"ann"}""");
        await Refresh(program);
        Assert.Equal(("Critical", "Failed"), Branch(await Entities(program), release));
        (await program.Client.GetAsync($"servers/{github}/QueueNewBuild?branchUri={Uri.EscapeDataString(ci + "pay-by-card")}")).EnsureSuccessStatusCode();
        Assert.Equal("Queued", Branch(await Entities(program), ci + "pay-by-card").Build);
    }

    [Fact]
    public async Task AppVeyorShowsTheTokensFailedBuildAndStartsANewOne()
    {
        using var program = Start();
        var (appveyor, saved) = await Connect(program, "appveyor", "appveyor", ("ApiToken", "v2.ann"));
        Assert.DoesNotContain("validation-summary-errors", await saved.Content.ReadAsStringAsync());
        await TrackAll(program, appveyor);
        const string master = "appveyor/appveyor/ann/BuildDefinitionSection/shop/master";
        Assert.Equal(("Critical", "Failed"), Branch(await Entities(program), master));

        // The newest build is on another branch, so a build queued without its branch lands there.
        await Post("standin/appveyor/projects/ann/shop/builds", """{"status":"success","branch":"release"}""");
        (await program.Client.GetAsync($"servers/{appveyor}/QueueNewBuild?branchUri={Uri.EscapeDataString(master)}")).EnsureSuccessStatusCode();
        Assert.Equal("Queued", Branch(await Entities(program), master).Build);
    }

    [Fact]
    public async Task GitlabShowsPipelinesByRefAndMergeRequestsNotifiesAndRetries()
    {
        using var program = Start();
        var (gitlab, _) = await Connect(program, "gitlab", "gitlab", ("Url", url + "gitlab"), ("Token", "glpat-ann"));
        await TrackAll(program, gitlab);
        const string main = "gitlab/127.0.0.1/gitlab/BuildDefinitionSection/11/main", request = "gitlab/127.0.0.1/11/PullRequestSection/3";
        var entities = await Entities(program);
        Assert.Equal(("Critical", "Failed"), Branch(entities, main));
        Assert.Equal("Faster checkout", (string)entities[request]["name"]);

        await Post("standin/gitlab/projects/11/pipelines", """{"status":"FAILED","ref":"main","user":6}""");
        Assert.Equal("redCross", (string)(await Notified(program, main))["icon"]);
        (await program.Client.GetAsync($"servers/{gitlab}/QueueNewBuild?branchUri={Uri.EscapeDataString(main)}")).EnsureSuccessStatusCode();
        Assert.Contains((await Entities(program))[main]["builds"]!, b => (string)b["status"] == "Queued");
    }

    [Fact]
    public async Task JiraShowsTheIssuesOfTheFavouriteFilter()
    {
        using var program = Start();
        var (jira, _) = await Connect(program, "jira", "jira", ("Url", url + "jira"), ("Username", "ann"), ("Password", "ann-password"));
        await TrackAll(program, jira);
        const string query = "jira/127.0.0.1/~filters/WorkItemQuerySection/10001";
        Assert.Equal("Shop bugs", (string)(await Entities(program))[query]["name"]);

        await Post("standin/jira/issues", """{"key":"SHOP-9","summary":"Cart forgets items","creator":"bob"}""");
        await Refresh(program);
        Assert.Equal(["SHOP-9", "SHOP-2", "SHOP-1"], (await Entities(program))[query]["workItems"]!.Select(w => (string)w["id"]));
    }

    [Fact]
    public async Task CompatibleServersOfTheStaticAndTheDynamicProtocolFollowTheirBuilds()
    {
        using var program = Start();
        var (basic, _) = await Connect(program, "cs", "CompatibleServer", ("Url", url + "protocol/basic"), ("CredentialsType", "Password"), ("Username", "ann"), ("Password", "ann-password"));
        var (dynamic, _) = await Connect(program, "cs", "CompatibleServer", ("Url", url + "protocol/dynamic"), ("CredentialsType", "Token"), ("Token", "cs-ann"));
        await TrackAll(program, basic);
        await TrackAll(program, dynamic);
        const string site = "cs/basic/web/BuildDefinitionSection/site/main", api = "cs/dynamic/apps/BuildDefinitionSection/api/main";
        var entities = await Entities(program);
        Assert.Equal((("Ok", "Succeeded"), ("Critical", "Failed")), (Branch(entities, site), Branch(entities, api)));

        await Post("standin/protocol/basic/web/site/main/builds", """{"id":"2","status":"Failed"}""");
        await Post("standin/protocol/dynamic/apps/api/main/builds", """{"id":"9","status":"Succeeded"}""");
        await Refresh(program);
        entities = await Entities(program);
        Assert.Equal((("Critical", "Failed"), ("Ok", "Succeeded")), (Branch(entities, site), Branch(entities, api)));
    }

    [Fact]
    public async Task ABadTokenOrUrlComesBackToTheFormWithTheAdaptersMessage()
    {
        using var program = Start();
        async Task<string> Refusal(string type, string controller, params (string, string)[] form) =>
            WebUtility.HtmlDecode(await (await Connect(program, type, controller, form)).Saved.Content.ReadAsStringAsync());

        Assert.Contains("<li>Bad credentials</li>", await Refusal("github", "github", ("Url", url + "github"), ("Token", "wrong")));
        Assert.Contains("<li>Response status code does not indicate success: 404 (Not Found).</li>", await Refusal("gitlab", "gitlab", ("Url", url + "no-gitlab"), ("Token", "glpat-ann")));
        Assert.Contains("<li>Authentication failed. Error code: Unauthorized</li>", await Refusal("appveyor", "appveyor", ("ApiToken", "wrong")));
        Assert.Contains("<li>Jira API request to 'rest/api/2/myself' failed with status 401 Unauthorized.</li>",
            await Refusal("jira", "jira", ("Url", url + "jira"), ("Username", "ann"), ("Password", "wrong")));
        Assert.Contains("<li>Authentication failed. Error code: Unauthorized</li>", await Refusal("cs", "CompatibleServer", ("Url", url + "protocol/basic"), ("CredentialsType", "Token"), ("Token", "wrong")));

        var (travis, progress) = await Connect(program, "travis", "travis", ("ServerType", "OpenSource"));
        var workflow = HttpUtility.ParseQueryString(progress.RequestMessage!.RequestUri!.Query)["workflowId"];
        Assert.Contains("Bad credentials", await program.Client.GetStringAsync($"travis/RecieveAccessToken?requestid={workflow}&accesstoken=wrong"));
        Assert.Equal($"/travis/{travis}/EditConnectionSettings", (await program.Client.GetAsync(progress.RequestMessage.RequestUri)).RequestMessage!.RequestUri!.AbsolutePath);
    }

    /// <summary>
    /// Adds a module of type and posts its connection form; the answer is the page the post ends on.
    /// </summary>
    private static async Task<(Guid Module, HttpResponseMessage Saved)> Connect(RunningProgram program, string type, string controller, params (string Name, string Value)[] form)
    {
        var added = await program.Client.GetAsync($"Home/AddModule?moduleType={type}");
        var module = Guid.Parse(added.RequestMessage!.RequestUri!.Segments[2].TrimEnd('/'));
        var saved = await program.PostForm(added.RequestMessage.RequestUri.PathAndQuery, $"{controller}/{module}/UpdateConnectionSettings", form.Select(f => KeyValuePair.Create(f.Name, f.Value)));
        saved.EnsureSuccessStatusCode();
        return (module, saved);
    }

    /// <summary>
    /// Tracks all the module offers, then creates the dashboard that notifications are built from.
    /// </summary>
    private static async Task TrackAll(RunningProgram program, Guid module)
    {
        var settings = JObject.Parse(await program.Client.GetStringAsync($"servers/{module}/GetMonitoringSettings"));
        foreach (var entity in settings.SelectTokens("spaces[*].buildDefinitions[*]").Concat(settings.SelectTokens("spaces[*].workItemQueries[*]")).Concat(settings.SelectTokens("spaces[*].pullRequest")).OfType<JObject>())
        {
            entity["isTracked"] = true;
        }

        await Send(program, $"servers/{module}/SetMonitoringSettings", settings);
        (await program.Client.GetAsync("Home/ServerConnectionUpdated?afterUpdateAction=CreateDashboard")).EnsureSuccessStatusCode();
        await Refresh(program);
    }

    private static async Task Refresh(RunningProgram program) => (await program.Client.PostAsync("servers/Refresh", null)).EnsureSuccessStatusCode();

    private static async Task<JObject> Server(RunningProgram program) =>
        (JObject)JObject.Parse(await program.Client.GetStringAsync("Dashboard/GetDashboard"))["servers"]!.Last();

    /// <summary>
    /// The entities of the dashboard's servers, by URI.
    /// </summary>
    private static async Task<Dictionary<string, JToken>> Entities(RunningProgram program) =>
        JObject.Parse(await program.Client.GetStringAsync("Dashboard/GetDashboard"))["servers"]!
            .SelectMany(s => s["state"]?["entities"] ?? new JArray()).ToDictionary(e => (string)e["uri"]);

    private static (string Severity, string Build) Branch(Dictionary<string, JToken> entities, string uri) =>
        ((string)entities[uri]["severity"], (string)entities[uri]["lastBuild"]!["status"]);

    /// <summary>
    /// Polls the servers and waits for a notification about the entity.
    /// </summary>
    private static async Task<JToken> Notified(RunningProgram program, string uri)
    {
        await Refresh(program);
        JToken found = null;
        RunningProgram.WaitUntil(() => (found = JObject.Parse(program.Client.GetStringAsync("Notifications/GetNotifications?sinceRevision=0").Result)["notifications"]!
            .FirstOrDefault(n => (string)n["entityUri"] == uri)) != null, TimeSpan.FromSeconds(60), "a notification about " + uri);
        return found;
    }

    private static async Task Send(RunningProgram program, string path, object body) =>
        (await program.Client.PostAsync(path, new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

    private async Task Post(string path, string json) =>
        (await standIns.Client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
}
