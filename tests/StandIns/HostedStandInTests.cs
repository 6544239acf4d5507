using System.Text;
using System.Web;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Jalrivan.Tests.Jobs;
using Jalrivan.Tests.Libraries;
using Jalrivan.Tests.Web;
using Web.Common;
using Web.Services;
using Web.Services.Builds;
using Web.Services.Github;
using Web.Services.Travis;
using Web.ViewModels;
using Xunit;

namespace Jalrivan.Tests.StandIns;

/// <summary>
/// The stand-ins of the hosted build and work-item servers, started as a process and joined as the
/// program joins them: a module of each kind in a real ServerCollectionManager, its adapter made by the
/// real ServerAdapterFactory. Travis and AppVeyor are reached through the process-wide HostSettings, so
/// every test that needs them is in this one class.
/// </summary>
public class HostedStandInTests : IClassFixture<StandInsFixture>
{
    private readonly RunningProgram standIns;
    private readonly string url;

    public HostedStandInTests(StandInsFixture fixture)
    {
        TestJson.EnsureInitialized();
        standIns = fixture.StandIns;
        url = $"http://127.0.0.1:{standIns.Port}/";
        HostSettings.TravisOrgApiUrl = HostSettings.TravisComApiUrl = url + "travis-api/";
        HostSettings.AppVeyorApiUrl = url + "appveyor/api/";
    }

    [Fact]
    public async Task TravisSignsInWithTheBrokersGithubTokenShowsTheFailedBuildAndRestartsIt()
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var callback = (await browser.GetAsync(url + "api/oauth/RequestAuthorization?service=travis&localport=9&requestid=1")).Headers.Location;
        var githubToken = HttpUtility.ParseQueryString(callback.Query)["accesstoken"];
        var host = Host();
        var http = new HttpClientFactory(host.Configuration);
        var github = new GithubAdapter(host.Configuration, "travis-connector", http);
        github.SetConnectionSettings(new GithubConnectionSettings { ServerUrl = url + "github/", Credentials = new TokenCredentials(githubToken) });
        var user = await github.GetCurrentGithubUser();
        var travisToken = await new TravisAdapter(host.Configuration, "temp", http).GetTravisAuthenticationToken(TravisServerType.OpenSource, githubToken);

        var (travis, offered) = await Track(host, "travis", new TravisConnectionSettings
        {
            ServerType = TravisServerType.OpenSource, GithubToken = new TokenCredentials(githubToken), TravisToken = new TokenCredentials(travisToken), LoginName = user.Login, Email = user.Email,
        });
        Assert.Equal(["ann/shop", "builders/tools"], Definitions(offered));
        var main = Branch(await travis.GetServerViewModel(), "shop", "main");
        Assert.Equal((Severity.Critical, BuildStatus.Failed), (main.Severity, main.LastBuild.Status));

        await travis.QueueNewBuild(main.Uri);
        await travis.Refresh();
        Assert.Equal(BuildStatus.Queued, Branch(await travis.GetServerViewModel(), "shop", "main").LastBuild.Status);
    }

    [Fact]
    public async Task GithubConnectsWithATokenAndShowsItsUser()
    {
        var (github, offered) = await Track(Host(), "github", new GithubConnectionSettings { ServerUrl = url + "github/", Credentials = new TokenCredentials("ghp_bob") });

        Assert.Equal(("GitHub", 0), (offered.Name, offered.Spaces.Count));
        Assert.Equal("Bob Fixer", (await github.GetServerViewModel()).State.CurrentUser.DisplayName);
    }

    [Fact]
    public async Task AppVeyorShowsTheFailedBuildOfTheTokensAccountAndStartsANewOne()
    {
        var (appveyor, offered) = await Track(Host(), "appveyor", new AppVeyorConnectionSettings { Credentials = new TokenCredentials("v2.ann") });
        Assert.Equal(["ann/shop"], Definitions(offered));
        var view = await appveyor.GetServerViewModel();
        var master = Branch(view, "shop", "master");
        Assert.Equal(("Ann Builder", Severity.Critical, BuildStatus.Failed), (view.State.CurrentUser.DisplayName, master.Severity, master.LastBuild.Status));

        await appveyor.QueueNewBuild(master.Uri);
        await appveyor.Refresh();
        var started = Branch(await appveyor.GetServerViewModel(), "shop", "master");
        Assert.Equal((BuildStatus.Queued, 3), (started.LastBuild.Status, started.Builds.Count));
    }

    [Fact]
    public async Task GitlabShowsTheFailedPipelineAndTheAssignedMergeRequestAndRetriesThePipeline()
    {
        var (gitlab, offered) = await Track(Host(), "gitlab", new GitlabConnectionSettings { ServerUrl = url + "gitlab/", Token = new TokenCredentials("glpat-ann") });
        Assert.Equal(["gitlab/11"], Definitions(offered));
        var view = await gitlab.GetServerViewModel();
        var main = Branch(view, "11", "main");
        Assert.Equal((Severity.Critical, BuildStatus.Failed), (main.Severity, main.LastBuild.Status));
        Assert.Equal("Faster checkout", Assert.Single(view.State.Entities.OfType<PullRequestViewModel>()).Name);

        await gitlab.QueueNewBuild(main.Uri);
        await gitlab.Refresh();
        Assert.Equal(BuildStatus.Queued, Branch(await gitlab.GetServerViewModel(), "11", "main").LastBuild.Status);
    }

    [Fact]
    public async Task JiraShowsTheIssuesOfTheFavouriteFilterThroughBothSearchApis()
    {
        var settings = new JiraConnectionSettings { ServerUrl = url + "jira", Credentials = new PasswordCredentials("ann", "ann-password") };
        var (jira, offered) = await Track(Host(), "jira", settings);
        Assert.Equal(["Shop bugs"], offered.Spaces.Single().WorkItemQueries.Select(q => q.Name));
        Assert.Equal(["SHOP-2", "SHOP-1"], WorkItems(await jira.GetServerViewModel()));

        await Post("standin/jira/serverInfo", """{"version":"1001.0.0","versionNumbers":[1001,0,0],"deploymentType":"Cloud"}""");
        await Post("standin/jira/issues", """{"key":"SHOP-3","summary":"Search is slow","creator":"bob"}""");
        await jira.SetConnectionSettings(settings);
        await jira.Refresh();
        Assert.Equal(["SHOP-3", "SHOP-2", "SHOP-1"], WorkItems(await jira.GetServerViewModel()));
    }

    [Fact]
    public async Task ACompatibleServerShowsTheFailedBuildUntilANewOneSucceedsAndAnswers304ToAKnownEtag()
    {
        var (server, offered) = await Track(Host(), "cs", new CompatibleServerConnectionSettings { Url = url + "protocol/dynamic", Credentials = new TokenCredentials("cs-ann") });
        Assert.Equal(["apps/api", "apps/app"], Definitions(offered));
        Assert.Equal(Severity.Critical, Branch(await server.GetServerViewModel(), "api", "main").Severity);

        await Post("standin/protocol/dynamic/apps/api/main/builds", """{"id":"9","status":"Succeeded"}""");
        await server.Refresh();
        Assert.Equal(BuildStatus.Succeeded, Branch(await server.GetServerViewModel(), "api", "main").LastBuild.Status);

        using var request = new HttpRequestMessage(HttpMethod.Get, "protocol/basic") { Headers = { { "Authorization", "Bearer cs-ann" } } };
        var etag = (await standIns.Client.SendAsync(request)).Headers.ETag;
        using var again = new HttpRequestMessage(HttpMethod.Get, "protocol/basic") { Headers = { { "Authorization", "Bearer cs-ann" }, { "If-None-Match", etag.Tag } } };
        Assert.Equal(System.Net.HttpStatusCode.NotModified, (await standIns.Client.SendAsync(again)).StatusCode);
    }

    [Fact]
    public async Task ABadTokenOrUrlIsRefusedWithTheAdaptersMessage()
    {
        var host = Host();
        async Task<string> Refusal(string type, IConnectionSettings settings) =>
            (await Assert.ThrowsAnyAsync<Exception>(() => host.Modules.AddServer(type).VerifyConnection(settings))).Message;

        Assert.Equal("Authentication failed. Error code: Forbidden", await Refusal("travis", new TravisConnectionSettings { TravisToken = new TokenCredentials("wrong") }));
        Assert.Equal("Bad credentials", await Refusal("github", new GithubConnectionSettings { ServerUrl = url + "github/", Credentials = new TokenCredentials("wrong") }));
        Assert.Equal("Authentication failed. Error code: Unauthorized", await Refusal("appveyor", new AppVeyorConnectionSettings { Credentials = new TokenCredentials("wrong") }));
        Assert.Equal("Authentication failed. Try reconnecting with a new token. Error code: Unauthorized",
            await Refusal("gitlab", new GitlabConnectionSettings { ServerUrl = url + "gitlab/", Token = new TokenCredentials("wrong") }));
        Assert.Contains("404", await Refusal("gitlab", new GitlabConnectionSettings { ServerUrl = url + "no-gitlab/", Token = new TokenCredentials("glpat-ann") }));
        Assert.Equal("Jira API request to 'rest/api/2/myself' failed with status 401 Unauthorized.",
            await Refusal("jira", new JiraConnectionSettings { ServerUrl = url + "jira", Credentials = new PasswordCredentials("ann", "wrong") }));
        Assert.Equal("Authentication failed. Error code: Unauthorized", await Refusal("cs", new CompatibleServerConnectionSettings { Url = url + "protocol/basic", Credentials = new TokenCredentials("wrong") }));
        Assert.Contains("404", await Refusal("cs", new CompatibleServerConnectionSettings { Url = url + "protocol/none", Credentials = new TokenCredentials("cs-ann") }));
    }

    /// <summary>
    /// The program's module services in a fresh folder, with the real adapters.
    /// </summary>
    private static TestModules Host()
    {
        var adapters = new RealAdapters();
        var host = new TestModules(adapters: adapters);
        adapters.Factory = new ServerAdapterFactory(host.Configuration, new HttpClientFactory(host.Configuration), null, null);
        return host;
    }

    /// <summary>
    /// Adds a module, saves its connection (verified against the stand-in) and tracks all it offers.
    /// </summary>
    private static async Task<(IServerManager Module, ServerMonitoringSettings Offered)> Track(TestModules host, string type, IConnectionSettings settings)
    {
        var module = host.Modules.AddServer(type);
        await module.SetConnectionSettings(settings);
        var offered = await module.GetMonitoringSettings();
        foreach (var entity in offered.GetAllMonitorableSettings())
        {
            entity.IsTracked = true;
        }

        await module.SetMonitoringSettings(offered);
        return (module, offered);
    }

    private async Task Post(string path, string json) =>
        (await standIns.Client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

    private static IEnumerable<string> Definitions(ServerMonitoringSettings offered) =>
        offered.Spaces.SelectMany(s => (s.BuildDefinitions ?? []).Select(d => s.Id + "/" + d.Id));

    private static BuildDefinitionViewModel Branch(ServerViewModel view, string definition, string branch) =>
        view.State.Entities.OfType<BuildDefinitionViewModel>().Single(e => e.Uri.GetAncestorOfType<BuildDefinitionUri>().Id == definition && e.Uri.Id == branch);

    private static IEnumerable<string> WorkItems(ServerViewModel view) =>
        Assert.Single(view.State.Entities.OfType<WorkItemQueryViewModel>()).WorkItems.Select(w => w.Uri.Id);

    private sealed class RealAdapters : IServerAdapterFactory
    {
        public IServerAdapterFactory Factory { get; set; }

        public IServerAdapter CreateAdapter(string type, string loggingInstanceId) => Factory.CreateAdapter(type, loggingInstanceId);
    }
}
