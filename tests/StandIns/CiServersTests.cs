using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Web;
using Jalrivan.Entities;
using Jalrivan.Entities.Common.V1;
using Jalrivan.Entities.Connector.V1;
using Jalrivan.Entities.Monitoring.V2;
using Jalrivan.Entities.Uri.V1;
using Jalrivan.Tests.Adapters;
using Jalrivan.Tests.Jobs;
using Jalrivan.Tests.Libraries;
using Jalrivan.Tests.Web;
using Web.Common;
using Web.Services;
using Web.Services.Builds;
using Web.ViewModels;
using Xunit;

namespace Jalrivan.Tests.StandIns;

/// <summary>
/// The TFS, Azure DevOps, Jenkins and TeamCity stand-ins, started as a process, joined as the program joins
/// a server: a module of the real ServerCollectionManager with the real adapters.
/// </summary>
public class CiServersTests : IClassFixture<StandInsFixture>
{
    private const string Unauthorized = "Authentication failed. Error code: Unauthorized";
    private readonly RunningProgram standIns;

    public CiServersTests(StandInsFixture fixture)
    {
        TestJson.EnsureInitialized();
        standIns = fixture.StandIns;
    }

    private string Url(string path) => $"http://127.0.0.1:{standIns.Port}/{path}";

    private static TestModules Host()
    {
        var (configuration, httpClients) = LocalServer.AdapterServices();
        return new TestModules(adapters: new ServerAdapterFactory(configuration, httpClients, null, null));
    }

    private static TfsConnectionSettings Tfs(string url, Credentials credentials) => new() { CollectionUrl = url, Credentials = credentials };

    [Theory]
    [InlineData("DefaultCollection", "Web", "Web CI,Web Nightly", "main", "2015")]
    [InlineData("Legacy", "Desktop", "Desktop Build", "~all", "2013")]
    public async Task TfsConnectsMonitorsAndQueuesABuild(string collection, string project, string definitions, string branch, string version)
    {
        var module = Host().Modules.AddServer("tfs");
        var monitoring = await ConnectMonitorAndQueue(module, Tfs(Url("tfs/" + collection), new PasswordCredentials("ann", "ann-password")), definitions.Split(','), branch,
            id => ("standin/tfs/builds", new { collection, project, build = new { definition = int.Parse(id), result = "failed", branch = "refs/heads/main" } }));

        Assert.Equal(version, (await module.GetServerConnectionInfo()).ServerVersion);
        Assert.Equal(version == "2015", monitoring.Spaces.Single().WorkItemQueries?.Any(q => q.Name == "Open bugs") == true);
    }

    [Fact]
    public async Task JenkinsConnectsMonitorsAndQueuesABuild() =>
        await ConnectMonitorAndQueue(Host().Modules.AddServer("jenkins"),
            new JenkinsConnectionSettings { ServerUrl = Url("jenkins"), Credentials = new PasswordCredentials("ann", "11a1b2c3d4e5f60718293a4b5c6d7e8f90") }, ["web", "cli", "app"], "main",
            id => ("standin/jenkins/builds", new { job = id, build = new { result = "FAILURE", branch = "main" } }));

    [Fact]
    public async Task TeamCityConnectsMonitorsAndQueuesABuild() =>
        await ConnectMonitorAndQueue(Host().Modules.AddServer("teamcity"),
            new TeamCityConnectionSettings { ServerUrl = Url("teamcity"), Credentials = new PasswordCredentials("ann", "ann-password") }, ["Build", "Test"], "main",
            id => ("standin/teamcity/builds", new { buildType = id, status = "FAILURE", branch = "main" }));

    [Fact]
    public async Task AWrongPasswordAnUnknownTokenAndAnUnreachableUrlAreRefusedAndABrokerTokenIsTaken()
    {
        var host = Host();
        var nowhere = $"http://127.0.0.1:{RunningProgram.FreePort()}/";
        async Task Refused<T>(string type, IConnectionSettings settings, string message) where T : Exception =>
            Assert.Contains(message, (await Assert.ThrowsAsync<T>(() => host.Modules.AddServer(type).VerifyConnection(settings))).Message);
        OAuthCredentials OAuth(string token) => new() { AccessToken = new ProtectedString(token), RefreshToken = new ProtectedString("refresh") };

        await Refused<AuthenticationException>("tfs", Tfs(Url("tfs/DefaultCollection"), new PasswordCredentials("ann", "wrong")), Unauthorized);
        await Refused<AuthenticationException>("vsts", Tfs(Url("tfs/DefaultCollection"), OAuth("made-up")), Unauthorized);
        await Refused<AuthenticationException>("jenkins", new JenkinsConnectionSettings { ServerUrl = Url("jenkins"), Credentials = new PasswordCredentials("ann", "wrong") }, Unauthorized);
        await Refused<AuthenticationException>("teamcity", new TeamCityConnectionSettings { ServerUrl = Url("teamcity"), Credentials = new PasswordCredentials("ann", "wrong") }, Unauthorized);
        await Refused<HttpRequestException>("tfs", Tfs(nowhere + "tfs/DefaultCollection", new PasswordCredentials("ann", "ann-password")), "Connection refused");
        await Refused<HttpRequestException>("jenkins", new JenkinsConnectionSettings { ServerUrl = nowhere + "jenkins" }, "Connection refused");
        await Refused<HttpRequestException>("teamcity", new TeamCityConnectionSettings { ServerUrl = nowhere + "teamcity" }, "Connection refused");

        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var callback = (await browser.GetAsync(Url("api/oauth/RequestAuthorization?service=vsts&localport=9&requestid=r"))).Headers.Location!;
        var token = HttpUtility.ParseQueryString(callback.Query)["accesstoken"];
        await host.Modules.AddServer("vsts").VerifyConnection(Tfs(Url("tfs/DefaultCollection"), OAuth(token)));
        browser.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Contains("\"displayName\":\"Ann Builder\"", await browser.GetStringAsync(Url("vssps/_apis/profile/profiles/me?api-version=1.0")));
    }

    /// <summary>
    /// Connects the module (verified against the stand-in), checks that it offers exactly the definitions,
    /// adds a failing build of the first through the stand-in's test control, tracks them all, sees that
    /// build's branch Critical, queues a build on it and sees it queued or running after a refresh.
    /// </summary>
    private async Task<ServerMonitoringSettings> ConnectMonitorAndQueue(IServerManager module, IConnectionSettings settings, string[] definitions, string branch,
        Func<string, (string Path, object Body)> failingBuild)
    {
        await module.SetConnectionSettings(settings);
        var monitoring = await module.GetMonitoringSettings();
        var offered = monitoring.Spaces.SelectMany(s => s.BuildDefinitions ?? []).ToList();
        Assert.Equal(definitions.Order(), offered.Select(d => d.Name).Order());

        var id = offered.Single(d => d.Name == definitions[0]).Id;
        var (path, body) = failingBuild(id);
        (await standIns.Client.PostAsJsonAsync(path, body)).EnsureSuccessStatusCode();
        offered.ForEach(d => d.IsTracked = true);
        await module.SetMonitoringSettings(monitoring);

        var failing = await Branch(module, id, branch);
        Assert.Equal((BuildStatus.Failed, Severity.Critical), (failing.LastBuild.Status, failing.Severity));

        await module.QueueNewBuild(failing.Uri);
        await module.Refresh();
        Assert.True((await Branch(module, id, branch)).LastBuild.IsRunningOrQueued);
        return monitoring;
    }

    private static async Task<BuildDefinitionViewModel> Branch(IServerManager module, string definition, string branch)
    {
        var view = await module.GetServerViewModel();
        Assert.True(view.ServerStatus == ServerStatus.Online, view.StatusMessage);
        return view.State.Entities.OfType<BuildDefinitionViewModel>().Single(e => e.Uri.GetAncestorOfType<BuildDefinitionUri>().Id == definition && e.Uri.Id == branch);
    }
}
