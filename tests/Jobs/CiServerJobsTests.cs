using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Web;
using Jalrivan.Entities.Uri.V1;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalrivan.Tests.Jobs;

/// <summary>
/// Connecting TFS, Azure DevOps, Jenkins and TeamCity through the program's forms (or its OAuth flow) and
/// monitoring them through its routes, against the stand-ins started once for the class; a program per test.
/// </summary>
public class CiServerJobsTests : IClassFixture<StandInsFixture>
{
    private const string Unauthorized = "Authentication failed. Error code: Unauthorized";
    private readonly RunningProgram standIns;

    public CiServerJobsTests(StandInsFixture fixture) => standIns = fixture.StandIns;

    private string Url(string path) => $"http://127.0.0.1:{standIns.Port}/{path}";

    private RunningProgram Program(IDictionary<string, string> environment = null) => RunningProgram.Jalrivan(Url(""), environment: environment);

    [Fact]
    public async Task TfsConnectsThroughItsFormAndIsMonitored()
    {
        using var program = Program();
        var module = await AddModule(program, "tfs");
        Assert.Equal("/", (await Post(program, "tfs", module, Form(Url("tfs/DefaultCollection"), "Password", "ann", "ann-password"))).Path);
        var legacy = await AddModule(program, "tfs");
        Assert.Equal("/", (await Post(program, "tfs", legacy, Form(Url("tfs/Legacy"), "Password", "ann", "ann-password"))).Path);
        Assert.Equal(("2015", "2013"), ((string)(await Info(program, module))["serverVersion"], (string)(await Info(program, legacy))["serverVersion"]));

        var entities = await MonitorFailAcknowledgeQueueHide(program, module, "1/main", "standin/tfs/builds",
            new { collection = "DefaultCollection", project = "Web", build = new { definition = 1, result = "failed", branch = "refs/heads/main", by = "bo" } });
        Assert.Contains(entities, e => (string)e["name"] == "Login: wire the button");
        Assert.Contains(entities, e => e["workItems"]?.Any(w => (string)w["name"] == "Login button does nothing") == true);
    }

    [Fact]
    public async Task AzureDevOpsConnectsThroughTheOAuthFlowAfterARefusedTokenAndIsMonitored()
    {
        using var program = Program(new Dictionary<string, string>
        {
            ["Hosts__AzureDevOpsUrl"] = Url("tfs/"),
            ["Hosts__VstsProfileUrl"] = Url("vssps/_apis/profile/profiles/me?api-version=1.0"),
            ["Hosts__OAuthBrokerUrl"] = Url("api/oauth/RequestAuthorization"),
        });
        var module = await AddModule(program, "vsts");
        var refused = await StartAuthorization(program, module);
        Assert.Contains(Unauthorized, await program.Client.GetStringAsync($"vsts/RecieveAccessToken?requestid={refused["workflowId"]}&accesstoken=made-up&refreshtoken=made-up"));
        var form = await program.Client.GetAsync($"Workflow/ShowProgress?workflowId={refused["workflowId"]}");
        Assert.Equal($"/vsts/{module}/EditConnectionSettings", form.RequestMessage!.RequestUri!.AbsolutePath);

        // The browser opens the broker, which sends it back to the program's callback.
        var progress = await StartAuthorization(program, module);
        Assert.Contains("Ann Builder", await program.Client.GetStringAsync(progress["openExternalUrl"]));
        Assert.True((bool)JObject.Parse(await program.Client.GetStringAsync($"Workflow/WaitForCompletion?workflowId={progress["workflowId"]}"))["completed"]);
        var info = await Info(program, module);
        Assert.Equal(("vsts", "OAuth", "Ann Builder"), ((string)info["serverType"], (string)info["authenticationType"], (string)info["userName"]));

        await MonitorFailAcknowledgeQueueHide(program, module, "2/main", "standin/tfs/builds",
            new { collection = "DefaultCollection", project = "Web", build = new { definition = 2, result = "failed", branch = "refs/heads/main", by = "bo" } });
    }

    [Fact]
    public async Task JenkinsConnectsThroughItsFormAndIsMonitored()
    {
        using var program = Program();
        var module = await AddModule(program, "jenkins");
        Assert.Equal("/", (await Post(program, "jenkins", module, Form(Url("jenkins"), "Password", "ann", "11a1b2c3d4e5f60718293a4b5c6d7e8f90"))).Path);

        var entities = await MonitorFailAcknowledgeQueueHide(program, module, "web/main", "standin/jenkins/builds", new { job = "web", build = new { result = "FAILURE", branch = "main", by = "bo" } });
        Assert.Equal(["app/feature%2Flogin", "app/main", "tools%2Fcli/main", "web/main"], entities.Select(Branch).Order());
        Assert.Equal("2.440.3", (string)(await Info(program, module))["serverVersion"]);

        // At "only my builds", Ann's failing build notifies and Bo's does not.
        var settings = JObject.Parse(await program.Client.GetStringAsync("api/settings/GetAppSettings"));
        settings["notificationSettings"]!["buildNotificationLevel"] = "MyBuilds";
        var transforms = settings["branchTrackingSettings"]!["branchDisplayNameTransforms"]!;
        transforms.First!.Remove();
        (await program.Client.PostAsync("api/settings/SetAppSettings", AppJobsTests.Json(settings))).EnsureSuccessStatusCode();
        Assert.Equal(transforms, JObject.Parse(await program.Client.GetStringAsync("api/settings/GetAppSettings"))["branchTrackingSettings"]!["branchDisplayNameTransforms"]!, JToken.EqualityComparer);
        var builds = new List<string>();
        foreach (var by in new[] { "bo", "ann" })
        {
            var added = await standIns.Client.PostAsJsonAsync("standin/jenkins/builds", new { job = "tools/cli", build = new { result = "FAILURE", branch = "main", by } });
            builds.Add($"/cli/{JObject.Parse(await added.Content.ReadAsStringAsync())["number"]}/");
        }

        var notifications = WaitForNotification(program, n => ((string)n["webUrl"]).EndsWith(builds[1]), "Ann's failing build");
        Assert.DoesNotContain(notifications, n => ((string)n["webUrl"]).EndsWith(builds[0]));

        // Signed in, Ann investigates the multibranch job: its branches show it, once notified, until she stops.
        var email = $"ann@{Guid.NewGuid():N}.example";
        (await program.Client.PostAsync("api/account/StartSignIn", AppJobsTests.Json(new { email }))).EnsureSuccessStatusCode();
        var code = standIns.WaitForOutput($"Verification code for {Regex.Escape(email)}: (\\d+)");
        (await program.Client.PostAsync("api/account/CompleteSignIn", AppJobsTests.Json(new { verificationCode = code }))).EnsureSuccessStatusCode();
        var app = entities.Where(e => Branch(e).StartsWith("app/")).Select(e => (string)e["uri"]).ToArray();
        var query = "buildDefinitionUri=" + Uri.EscapeDataString(EntityUri.Create(app[0]).GetAncestorOfType<BuildDefinitionUri>().ToString());
        (await program.Client.PostAsync($"servers/{module}/StartInvestigation?{query}", null)).EnsureSuccessStatusCode();
        Until(program, () => Entities(program, module).Count(e => app.Contains((string)e["uri"]) && (bool)e["canStopInvestigation"] &&
                                                                  (string)e["activities"]!.Single()["user"]!["displayName"] == email) == 2, "the investigation");
        Assert.Single(WaitForNotification(program, n => (string)n["icon"] == "blueSquarePerson", "the investigation's notification"), n => (string)n["icon"] == "blueSquarePerson");
        var token = (string)JObject.Parse(await program.Client.GetStringAsync("Home/GetStatusChanged?waitTime=0"))["newStatusToken"];
        var pending = program.Client.GetStringAsync($"Home/GetStatusChanged?statusToken={token}");
        (await program.Client.PostAsync($"servers/{module}/StopMyInvestigations?{query}", null)).EnsureSuccessStatusCode();
        Assert.True((bool)JObject.Parse(await pending)["changed"]);
        Assert.DoesNotContain(Entities(program, module), e => (bool)e["canStopInvestigation"]);
    }

    [Fact]
    public async Task TeamCityConnectsThroughItsFormAsGuestAndAsAUserAndIsMonitored()
    {
        using var program = Program();
        var module = await AddModule(program, "teamcity");
        Assert.Equal("/", (await Post(program, "teamcity", module, Form(Url("teamcity"), "Anonymous"))).Path);
        Assert.Null((string)(await Info(program, module))["authenticationType"]);
        Assert.Equal("/", (await Post(program, "teamcity", module, Form(Url("teamcity"), "Password", "ann", "ann-password"))).Path);

        var entities = await MonitorFailAcknowledgeQueueHide(program, module, "Web_Build/main", "standin/teamcity/builds", new { buildType = "Web_Build", status = "FAILURE", branch = "main", user = "bo" });
        Assert.Equal(["Web_Api_Test/main", "Web_Build/feature%2Flogin", "Web_Build/main"], entities.Select(Branch).Order());
        var info = await Info(program, module);
        Assert.Equal(("Password", "2024.3"), ((string)info["authenticationType"], (string)info["serverVersion"]));

        // An acknowledgement is kept across a restart with the same HOME.
        var test = (string)entities.Single(e => Branch(e) == "Web_Api_Test/main")["uri"];
        (await program.Client.PostAsync($"servers/{module}/AcknowledgeEntities", AppJobsTests.Json(new { entityUris = new[] { test } }))).EnsureSuccessStatusCode();
        program.Dispose();
        using var restarted = RunningProgram.Jalrivan(Url(""), program.Home);
        Until(restarted, () => Entities(restarted, module).Any(e => (string)e["uri"] == test && (bool)e["isAcknowledged"]), "the acknowledgement after the restart");
    }

    [Fact]
    public async Task AWrongPasswordAndAnUnreachableServerComeBackToTheFormWithTheAdaptersMessage()
    {
        using var program = Program();
        var nowhere = $"http://127.0.0.1:{RunningProgram.FreePort()}/";
        foreach (var (type, path) in new[] { ("tfs", "tfs/DefaultCollection"), ("jenkins", "jenkins"), ("teamcity", "teamcity") })
        {
            var module = await AddModule(program, type);
            Assert.Contains(Unauthorized, (await Post(program, type, module, Form(Url(path), "Password", "ann", "wrong"))).Page);
            var (page, _) = await Post(program, type, module, Form(nowhere + path, "Password", "ann", "ann-password"));
            Assert.Contains("<form", page);
            Assert.Contains("Connection refused", page);
        }

        // The modules left without a connection do not stop a refresh of the servers.
        (await program.Client.PostAsync("servers/Refresh", null)).EnsureSuccessStatusCode();
    }

    private static async Task<Guid> AddModule(RunningProgram program, string type)
    {
        var form = (await program.Client.GetAsync($"Home/AddModule?moduleType={type}")).RequestMessage!.RequestUri!;
        Assert.EndsWith("/EditConnectionSettings", form.AbsolutePath);
        return Guid.Parse(form.Segments[2].TrimEnd('/'));
    }

    private static Dictionary<string, string> Form(string url, string credentials, string user = "", string password = "") =>
        new() { ["Url"] = url, ["CredentialsType"] = credentials, ["Username"] = user, ["Password"] = password, ["AutoDetectSettings"] = "false" };

    /// <summary>
    /// Posts the connection form: the page it ends on and its path ("/" once saved).
    /// </summary>
    private static async Task<(string Page, string Path)> Post(RunningProgram program, string type, Guid module, Dictionary<string, string> form)
    {
        var response = await program.PostForm($"{type}/{module}/EditConnectionSettings", $"{type}/{module}/UpdateConnectionSettings", form);
        return (await response.Content.ReadAsStringAsync(), response.RequestMessage!.RequestUri!.AbsolutePath);
    }

    /// <summary>
    /// Posts the Azure DevOps form and returns the query of the progress page it leads to (workflowId,
    /// openExternalUrl), whose page opens that URL.
    /// </summary>
    private static async Task<System.Collections.Specialized.NameValueCollection> StartAuthorization(RunningProgram program, Guid module)
    {
        var response = await program.PostForm($"vsts/{module}/EditConnectionSettings", $"vsts/{module}/UpdateConnectionSettings", new Dictionary<string, string> { ["AccountName"] = "DefaultCollection" });
        var progress = HttpUtility.ParseQueryString(response.RequestMessage!.RequestUri!.Query);
        Assert.Contains(progress["openExternalUrl"]!, await response.Content.ReadAsStringAsync());
        return progress;
    }

    private static async Task<JObject> Info(RunningProgram program, Guid module) => JObject.Parse(await program.Client.GetStringAsync($"servers/{module}/GetServerConnectionInfo"));

    private static string Branch(JToken entity) => ((string)entity["uri"])!.Split("/BuildDefinitionSection/").ElementAtOrDefault(1);

    /// <summary>
    /// Tracks all the module offers and creates the dashboard that a connection offers; on the branch
    /// ("definition/branch") a failing build added through the stand-in's test control gives a
    /// notification and a Critical state, which is acknowledged and unacknowledged; a build queued there
    /// is queued or running, and the branch is hidden and restored. Returns the module's entities on the dashboard before the build.
    /// </summary>
    private async Task<JToken[]> MonitorFailAcknowledgeQueueHide(RunningProgram program, Guid module, string branch, string control, object failingBuild)
    {
        var settings = JObject.Parse(await program.Client.GetStringAsync($"servers/{module}/GetMonitoringSettings"));
        settings.Descendants().OfType<JProperty>().Where(p => p.Name == "isTracked").ToList().ForEach(p => p.Value = true);
        (await program.Client.PostAsync($"servers/{module}/SetMonitoringSettings", AppJobsTests.Json(settings))).EnsureSuccessStatusCode();
        Assert.Contains("page=EditDashboardEntityGroup", (await program.Client.GetAsync("Home/ServerConnectionUpdated?afterUpdateAction=CreateDashboard")).RequestMessage!.RequestUri!.Query);

        JToken[] entities = null;
        Until(program, () => (entities = Entities(program, module)).Any(e => Branch(e) == branch), branch);
        var uri = (string)entities.Single(e => Branch(e) == branch)["uri"];
        (await standIns.Client.PostAsJsonAsync(control, failingBuild)).EnsureSuccessStatusCode();
        var revision = 0L;
        Until(program, () =>
        {
            var list = JObject.Parse(program.Client.GetStringAsync($"Notifications/GetNotifications?sinceRevision={revision}").Result);
            revision = (long)list["revision"];
            return list["notifications"]!.Any(n => (string)n["entityUri"] == uri && (string)n["icon"] == "redCross");
        }, "the failing build's notification");
        JToken Entity() => Entities(program, module).SingleOrDefault(e => (string)e["uri"] == uri);
        Assert.Equal("Critical", (string)Entity()["severity"]);

        (await program.Client.PostAsync($"servers/{module}/AcknowledgeEntities", AppJobsTests.Json(new { entityUris = new[] { uri } }))).EnsureSuccessStatusCode();
        Assert.True((bool)Entity()["isAcknowledged"]);
        (await program.Client.PostAsync($"servers/{module}/UnAcknowledgeEntities", AppJobsTests.Json(new { entityUris = new[] { uri } }))).EnsureSuccessStatusCode();
        Assert.True((bool)Entity()["needsAttention"]);
        (await program.Client.GetAsync($"servers/{module}/QueueNewBuild?branchUri={Uri.EscapeDataString(uri)}")).EnsureSuccessStatusCode();
        Assert.Contains((string)Entity()["lastBuild"]!["status"], new[] { "Queued", "Running" });
        (await program.Client.PostAsync($"servers/{module}/HideEntity", AppJobsTests.Json(new { entityUri = uri }))).EnsureSuccessStatusCode();
        Assert.Null(Entity());
        (await program.Client.PostAsync($"servers/{module}/RestoreHiddenBranches", AppJobsTests.Json(new { buildUri = uri + "/1" }))).EnsureSuccessStatusCode();
        Until(program, () => Entity() != null, "the restored branch");
        return entities;
    }

    /// <summary>
    /// Waits for a notification that matches and returns all that the program keeps.
    /// </summary>
    private static JToken[] WaitForNotification(RunningProgram program, Func<JToken, bool> match, string what)
    {
        JToken[] notifications = null;
        Until(program, () => (notifications = JObject.Parse(program.Client.GetStringAsync("Notifications/GetNotifications?sinceRevision=0").Result)["notifications"]!.ToArray()).Any(match), what);
        return notifications;
    }

    private static JToken[] Entities(RunningProgram program, Guid module)
    {
        var dashboard = JObject.Parse(program.Client.GetStringAsync("Dashboard/GetDashboard").Result);
        return dashboard["servers"]!.Single(s => (Guid)s["instanceId"] == module)["state"]?["entities"]?.ToArray() ?? [];
    }

    /// <summary>
    /// Polled state may need a refresh of the servers to arrive.
    /// </summary>
    private static void Until(RunningProgram program, Func<bool> condition, string what) =>
        RunningProgram.WaitUntil(() => program.Client.PostAsync("servers/Refresh", null).Result.IsSuccessStatusCode && condition(), TimeSpan.FromSeconds(120), what);
}
