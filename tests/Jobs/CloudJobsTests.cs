using System.Net;
using System.Text.RegularExpressions;
using Jalrivan.Entities.Common.V1;
using Jalrivan.Entities.Uri.V1;
using Jalrivan.Tests.Libraries;
using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json.Linq;
using Web.Services;
using Xunit;
using static Jalrivan.Tests.Jobs.AppJobsTests;

namespace Jalrivan.Tests.Jobs;

/// <summary>
/// The jobs shared through the cloud service, run on built programs (each with its own HOME)
/// through their routes against one stand-in of the service: what one does, the other sees.
/// </summary>
public class CloudJobsTests : IClassFixture<StandInsFixture>
{
    private static readonly TimeSpan Arrival = TimeSpan.FromSeconds(30);
    private readonly RunningProgram standIns;

    /// <summary>
    /// This test's own mail domain, so the stand-in suggests no team of another test.
    /// </summary>
    private readonly string domain = Guid.NewGuid().ToString("N")[..8] + ".example";

    public CloudJobsTests(StandInsFixture fixture) => standIns = fixture.StandIns;

    private string ServiceUrl => $"http://127.0.0.1:{standIns.Port}/";

    private RunningProgram Start(string home = null) => RunningProgram.Jalrivan(ServiceUrl, home);

    private static Task<HttpResponseMessage> Post(RunningProgram program, string path, object body = null) =>
        program.Client.PostAsync(path, body == null ? null : Json(body));

    private static async Task<JToken> PostOk(RunningProgram program, string path, object body = null)
    {
        var response = await Post(program, path, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    private static JToken Get(RunningProgram program, string path) => JToken.Parse(program.Client.GetStringAsync(path).Result);

    private static async Task<string> ErrorCode(HttpResponseMessage response) => (string)JObject.Parse(await response.Content.ReadAsStringAsync())["error"]!["code"];

    private static IEnumerable<JToken> Entities(RunningProgram program) => Get(program, "Dashboard/GetDashboard").SelectTokens("servers[*].state.entities[*]");

    private static JToken WaitForEntity(RunningProgram program, string uri, Func<JToken, bool> condition, string what)
    {
        JToken entity = null;
        RunningProgram.WaitUntil(() => condition(entity = Entities(program).First(e => (string)e["uri"] == uri)), Arrival, what);
        return entity;
    }

    private string CodeFor(string email) => standIns.WaitForOutput($"Verification code for {Regex.Escape(email)}: (\\d+)");

    private async Task<Guid> SignIn(RunningProgram program, string name)
    {
        var email = $"{name}@{domain}";
        await PostOk(program, "api/account/StartSignIn", new { email });
        return (Guid)(await PostOk(program, "api/account/CompleteSignIn", new { verificationCode = CodeFor(email) }))["userId"];
    }

    /// <summary>
    /// Ann and Bob sign in; Ann's new team invites Bob, who finds it and joins.
    /// </summary>
    private async Task<(Guid Ann, Guid Bob)> Team(RunningProgram ann, RunningProgram bob)
    {
        var ids = (await SignIn(ann, "ann"), await SignIn(bob, "bob"));
        await PostOk(ann, "api/team/CreateTeam", new { name = "Builders", emailsToInvite = $"bob@{domain}" });
        var suggestion = Get(bob, "api/team/DiscoverTeams").Single();
        Assert.Equal(("Builders", false), ((string)suggestion["name"], (bool)suggestion["requiresApproval"]));
        await PostOk(bob, "api/team/JoinTeam", new { teamId = suggestion["id"] });
        return ids;
    }

    private Guid ClientId(RunningProgram program) =>
        (Guid)JObject.Parse(File.ReadAllText(Path.Combine(program.Home, ".config", "Jalrivan", "Data", "settings", "App.json")))["ClientId"];

    [Fact]
    public async Task AnAccountIsSignedInKeptAcrossARestartAndSignedOut()
    {
        var program = Start();
        var email = $"ann@{domain}";
        await PostOk(program, "api/account/StartSignIn", new { email });
        Assert.True((bool)(await PostOk(program, "api/account/CompleteSignIn", new { verificationCode = CodeFor(email) }))["isNewUser"]);
        await PostOk(program, "api/account/UpdateAccount", new { firstName = "Ann", lastName = "Builder" });
        Assert.Equal("Ann Builder", (string)Get(program, "api/account/GetCurrentUser")["displayName"]);
        Assert.Equal("Community edition: no active subscription", (string)Get(program, "api/account/GetSubscriptionInfo")["subscriptionMessage"]);

        var url = (string)(await PostOk(program, "api/account/GetAuthenticatedUrl", new { url = "$ServiceUrl$account" }))["url"];
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        Assert.Equal(ServiceUrl + "account", (await browser.GetAsync(url)).Headers.Location?.ToString());
        await PostOk(program, "api/team/CreateTeam", new { name = "Builders" });
        await TrackAll(program, await AddModule(program, "demo"));

        program.Dispose();
        using var restarted = Start(program.Home);
        var info = Get(restarted, "api/account/GetAccountInfo");
        Assert.Equal((true, email, "Builders"), ((bool)info["isSignedIn"], (string)info["userEmail"], (string)info["teamName"]));
        RunningProgram.WaitUntil(() => (string)Get(restarted, "Dashboard/GetDashboard")["servers"]![0]!["serverStatus"] == "Online", Arrival, "the module with the team's data");
        Assert.Equal("Ann Builder", (string)Get(restarted, "api/account/GetCurrentUser")["displayName"]);

        await PostOk(restarted, "api/account/SignOut");
        Assert.False((bool)Get(restarted, "Home/GetAppState")["signedIn"]);
        Assert.Equal(JTokenType.Null, Get(restarted, "api/account/GetCurrentUser").Type);
    }

    [Fact]
    public async Task AMemberLeavesIsRefusedAskedForAndInvitedBackAndTheTeamStatusIsShownAndHidden()
    {
        using RunningProgram ann = Start(), bob = Start();
        await Team(ann, bob);
        Assert.Equal([("Administrator", true), ("User", true)], Get(ann, "api/team/GetMyTeam")["members"]!.Select(m => ((string)m["role"], m["user"]!.HasValues)));

        // Unpaid, the team status counts the members and hides them; it and Ann's team, read before,
        // follow Bob's leaving and joining again without a restart.
        void WaitForMembers(int users, int inTeam, string what) => RunningProgram.WaitUntil(() =>
            Get(ann, "api/team/GetMyTeam")["members"]!.Count() == inTeam &&
            Get(ann, "Dashboard/GetDashboard").SelectToken("featureLimits.entityLimits[?(@.id == 'TeamMember')]") is { } limit &&
            ((int)limit["current"], (int)limit["hidden"]) == (users, users), Arrival, what);
        await PostOk(ann, "api/team/AddTeamStatusToDashboard");
        WaitForMembers(2, 2, "the team status module");
        await PostOk(bob, "api/team/LeaveTeam");
        WaitForMembers(1, 1, "Bob's leaving on Ann's team");
        Assert.Equal(JTokenType.Null, Get(bob, "api/team/GetMyTeam").Type);
        var suggestion = Get(bob, "api/team/DiscoverTeams").Single();
        var refused = await Post(bob, "api/team/JoinTeam", new { teamId = suggestion["id"] });
        Assert.Equal((true, HttpStatusCode.Forbidden, "TeamMembershipApprovalRequired"), ((bool)suggestion["requiresApproval"], refused.StatusCode, await ErrorCode(refused)));
        await PostOk(bob, "api/team/RequestTeamMembership", new { teamId = suggestion["id"] });
        await PostOk(ann, "api/team/InviteTeamMembers", new { emails = $"bob@{domain}, carl@{domain}" });
        Assert.Equal(3, Get(ann, "api/team/GetMyTeam")["members"]!.Count());
        await PostOk(bob, "api/team/JoinTeam", new { teamId = suggestion["id"] });
        Assert.Equal("Builders", (string)Get(bob, "api/account/GetAccountInfo")["teamName"]);
        WaitForMembers(2, 3, "Bob's joining on Ann's team");

        Assert.Contains(Get(ann, "Dashboard/GetDashboard")["servers"]!, s => (string)s["name"] == "My Team");
        await PostOk(ann, "api/team/HideTeamStatusOnDashboard");
        Assert.DoesNotContain(Get(ann, "Dashboard/GetDashboard")["servers"]!, s => (string)s["name"] == "My Team");
    }

    [Fact]
    public async Task ActivitiesCommentsAndInvestigationsOfOneReachTheOther()
    {
        using RunningProgram ann = Start(), bob = Start();
        var (annId, _) = await Team(ann, bob);
        var (annDemo, bobDemo) = (await AddModule(ann, "demo"), await AddModule(bob, "demo"));
        await TrackAll(ann, annDemo);
        await TrackAll(bob, bobDemo);
        string target = null;
        RunningProgram.WaitUntil(() => (target = (string)Entities(bob).First()["uri"]) != null, Arrival, "the demo's builds");
        var on = "targetUri=" + Uri.EscapeDataString(target);

        await PostOk(ann, $"api/Collaboration/StartActivity?{on}&activityType=Investigate");
        var activity = WaitForEntity(bob, target, e => e["activities"]!.Any(), "the activity")["activities"]!.Single();
        Assert.Equal(($"ann@{domain}", true), ((string)activity["user"]!["email"], (bool)activity["inProgress"]));
        var of = $"{on}&activityId={activity["id"]}";
        RunningProgram.WaitUntil(() => Post(ann, $"api/Collaboration/StopActivity?{of}").Result.IsSuccessStatusCode, Arrival, "Ann's own activity");
        WaitForEntity(bob, target, e => !(bool)e["activities"]!.Single()["inProgress"], "the stop");
        await PostOk(ann, $"api/Collaboration/ResumeActivity?{of}");
        WaitForEntity(bob, target, e => (bool)e["activities"]!.Single()["inProgress"], "the resume");

        var comment = await PostOk(ann, "api/Collaboration/CreateComment", new { entityUri = target, message = "Looking" });
        WaitForEntity(bob, target, e => (string)e["comments"]!.SingleOrDefault()?["message"] == "Looking", "the comment");
        await PostOk(ann, "api/Collaboration/UpdateComment", new { entityUri = target, commentId = comment!["id"], message = "Fixed" });
        WaitForEntity(bob, target, e => (string)e["comments"]!.Single()["message"] == "Fixed", "the update");
        await PostOk(ann, "api/Collaboration/DeleteComment", new { entityUri = target, commentId = comment["id"] });
        WaitForEntity(bob, target, e => !e["comments"]!.Any(), "the deletion");

        // Ann investigates the build definition, Bob comments on her investigation, Ann stops hers.
        var definition = EntityUri.Create(target).GetAncestorOfType<BuildDefinitionUri>();
        var query = "buildDefinitionUri=" + Uri.EscapeDataString(definition.ToString());
        await PostOk(ann, $"servers/{annDemo}/StartInvestigation?{query}");
        var investigation = Investigations(definition.GetAncestorOfType<SpaceUri>()).Single(i => (string)i["investigatedBy"]!["id"] == annId.ToString("N"));
        Assert.True((bool)investigation["isActive"]);
        await PostOk(bob, $"servers/{bobDemo}/SetInvestigationComment", new { entityUri = definition.ToString(), investigationId = investigation["id"], comment = "Flaky" });
        await PostOk(ann, $"servers/{annDemo}/StopMyInvestigations?{query}");
        investigation = Investigations(definition.GetAncestorOfType<SpaceUri>()).Single(i => (string)i["id"] == (string)investigation["id"]);
        Assert.Equal((false, "Flaky"), ((bool)investigation["isActive"], (string)investigation["comment"]));
    }

    /// <summary>
    /// The investigations the service keeps for a space, read by the long poll the program uses.
    /// </summary>
    private IEnumerable<JToken> Investigations(SpaceUri space)
    {
        var ask = new { spaces = new[] { new { id = space.ToString(), revision = -1 } }, maxWaitTime = "00:00:01" };
        var response = standIns.Client.PostAsync("api/v1.0/get_space_updates", Json(ask)).Result;
        return JObject.Parse(response.Content.ReadAsStringAsync().Result).SelectTokens("spaces[*].investigations[*]");
    }

    [Fact]
    public async Task PresenceReachesTheTeamTheSubscriptionSetsTheLimitsAndADiagnosticsRequestIsAnswered()
    {
        // Started before its service, a program registers on the next tick once the service is up.
        var port = RunningProgram.FreePort();
        using (var early = RunningProgram.Jalrivan($"http://127.0.0.1:{port}/"))
        using (RunningProgram.StandIns(port))
        {
            RunningProgram.WaitUntil(() => (int)Get(early, "Dashboard/GetDashboard").SelectToken("featureLimits.entityLimits[?(@.id == 'BuildDefinition')].limit") == 5, TimeSpan.FromSeconds(15), "the registration");
        }

        using RunningProgram ann = Start(), bob = Start();
        var (_, bobId) = await Team(ann, bob);

        // Bob is unpaid: Community shows 5 build definitions of the two demo modules' 10.
        await TrackAll(bob, await AddModule(bob, "demo"));
        await TrackAll(bob, await AddModule(bob, "demo"));
        RunningProgram.WaitUntil(() => (int)Get(bob, "Dashboard/GetDashboard").SelectToken("featureLimits.entityLimits[?(@.id == 'BuildDefinition')].current") == 10, Arrival, "both demos");
        var dashboard = Get(bob, "Dashboard/GetDashboard");
        var builds = dashboard.SelectToken("featureLimits.entityLimits[?(@.id == 'BuildDefinition')]")!;
        Assert.Equal(("Community", false), ((string)dashboard["subscriptionInfo"]!["featureLevel"], (bool)dashboard["subscriptionInfo"]!["hasActiveSubscription"]));
        Assert.Equal((5, 5), ((int)builds["limit"], (int)builds["hidden"]));
        Assert.Equal(5, dashboard.SelectTokens("servers[*].state.entities[*].uri").Select(u => EntityUri.Create((string)u).GetAncestorOfType<BuildDefinitionUri>()).Distinct().Count());
        Assert.Empty(dashboard["servers"]![1]!["state"]!["entities"]!);

        // Ann's subscription, set by the test, comes with her registration and shows the team status.
        var paid = Json(new { featureLevel = "Pro", hasActiveSubscription = true, statusDescription = "Set by the test" });
        (await standIns.Client.PostAsync($"standin/subscription?email=ann@{domain}", paid)).EnsureSuccessStatusCode();
        Assert.Equal("Set by the test", (string)Get(ann, "api/account/GetSubscriptionInfo")["subscriptionMessage"]);
        await PostOk(ann, "api/team/AddTeamStatusToDashboard");
        await TrackAll(ann, await AddModule(ann, "demo"));
        var bobClient = ClientId(bob);
        RunningProgram.WaitUntil(() =>
        {
            bob.Client.PostAsync("servers/Refresh", null).Result.EnsureSuccessStatusCode();
            ann.Client.PostAsync("servers/Refresh", null).Result.EnsureSuccessStatusCode();
            return Entities(ann).Any(e => ((string)e["uri"]).EndsWith(bobId.ToString("N")) && (Guid)e["primaryClient"]!["clientId"] == bobClient);
        }, Arrival, "Bob's presence on Ann's team status");

        // Support, a client of the service too, asks for Bob's diagnostics until his hub has it.
        var support = Guid.NewGuid();
        using var service = new HttpClient { BaseAddress = standIns.Client.BaseAddress };
        service.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"ClientToken clientId={support},clientSecret=support");
        (await service.PostAsync("api/v1.0/clients/UpdateRegistration", Json(new { clientId = support }))).EnsureSuccessStatusCode();
        var asked = DateTime.MinValue;
        RunningProgram.WaitUntil(() =>
        {
            if (DateTime.UtcNow - asked > TimeSpan.FromSeconds(5))
            {
                service.PostAsync($"api/v1.0/clientDiagnostics/RequestReport?clientId={bobClient}", null).Result.EnsureSuccessStatusCode();
                asked = DateTime.UtcNow;
            }

            lock (standIns.Output)
            {
                return standIns.Output.Any(line => line?.Contains($"from client {bobClient}") == true);
            }
        }, Arrival, "Bob's diagnostic report");
    }

    [Fact]
    public async Task TheHubReplaysEverySubscriptionPastARefusedOneAndIsNotConnectedWhileItReconnects()
    {
        TestJson.EnsureInitialized();
        var port = RunningProgram.FreePort();
        using var service = RunningProgram.StandIns(port);
        var configuration = new ConfigurationManager(new EphemeralDataProtectionProvider(), Directory.CreateTempSubdirectory("jalrivan-test").FullName);
        configuration.Initialize(0, $"http://127.0.0.1:{port}/", true);
        configuration.Start();
        var app = configuration.GetOrCreateSettings<AppSettings>();
        app.ClientSecret = new ProtectedString("secret");
        configuration.SaveSettings(app);
        service.Client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"ClientToken clientId={configuration.ClientId},clientSecret=secret");
        (await service.Client.PostAsync("api/v1.0/clients/UpdateRegistration", Json(new { clientId = configuration.ClientId }))).EnsureSuccessStatusCode();

        var hub = new ClientHubConnection(configuration);
        var (refuse, replays, connects) = (false, 0, 0);
        hub.Reconnected += (_, _) => connects++;
        hub.Start();
        await hub.SubscribeAndWatchEvent<object>(_ => refuse ? throw new InvalidOperationException("Refused") : Task.CompletedTask, "A", _ => Task.CompletedTask);
        await hub.SubscribeAndWatchEvent<object>(_ => Task.FromResult(++replays), "B", _ => Task.CompletedTask);
        RunningProgram.WaitUntil(() => connects == 1 && replays > 0, Arrival, "the connection");

        // A team change connects anew; the refused subscription keeps the other from no replay.
        refuse = true;
        var replayed = replays;
        app.TeamId = Guid.NewGuid();
        configuration.SaveSettings(app);
        RunningProgram.WaitUntil(() => connects == 2 && replays > replayed, TimeSpan.FromSeconds(15), "the replay");

        // With the service gone the hub reconnects, and meanwhile runs nothing on the connection.
        service.Dispose();
        RunningProgram.WaitUntil(() => !hub.IsConnected, TimeSpan.FromSeconds(15), "the drop");
        Assert.False(await hub.ExecuteIfConnected(_ => Task.CompletedTask));
        hub.Stop();
    }

    [Fact]
    public async Task AWrongCodeAndAnUnnamedTeamAreRefusedWithTheServicesError()
    {
        using var program = Start();
        var email = $"eve@{domain}";
        await PostOk(program, "api/account/StartSignIn", new { email });
        var wrongCode = await Post(program, "api/account/CompleteSignIn", new { verificationCode = "12" });
        await PostOk(program, "api/account/CompleteSignIn", new { verificationCode = CodeFor(email) });
        var unnamed = await Post(program, "api/team/CreateTeam", new { name = "" });

        Assert.Equal((HttpStatusCode.BadRequest, "InvalidVerificationCode"), (wrongCode.StatusCode, await ErrorCode(wrongCode)));
        Assert.Equal((HttpStatusCode.BadRequest, "InvalidArguments"), (unnamed.StatusCode, await ErrorCode(unnamed)));
        Assert.Equal(JTokenType.Null, Get(program, "api/team/GetMyTeam").Type);
    }
}
