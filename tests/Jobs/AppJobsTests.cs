using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalrivan.Tests.Jobs;

/// <summary>
/// The jobs of the program's own pages and JSON routes, run on the built program.
/// </summary>
public class AppJobsTests
{
    private static string NoService => $"http://127.0.0.1:{RunningProgram.FreePort()}/";

    internal static StringContent Json(object body) => new(body is string text ? text : JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");

    internal static async Task<Guid> AddModule(RunningProgram program, string type)
    {
        var response = await program.Client.GetAsync($"Home/AddModule?moduleType={type}");
        response.EnsureSuccessStatusCode();
        var query = System.Web.HttpUtility.ParseQueryString(response.RequestMessage!.RequestUri!.Query);
        return Guid.Parse(query["instanceId"]!);
    }

    internal static async Task TrackAll(RunningProgram program, Guid module)
    {
        var settings = JObject.Parse(await program.Client.GetStringAsync($"servers/{module}/GetMonitoringSettings"));
        foreach (var definition in settings.SelectTokens("spaces[*].buildDefinitions[*]"))
        {
            definition["isTracked"] = true;
        }

        (await program.Client.PostAsync($"servers/{module}/SetMonitoringSettings", Json(settings.ToString()))).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task ADemoModuleDrivesTheDashboardTheTrayStatusAndFocus()
    {
        using var program = RunningProgram.Jalrivan(NoService);
        Assert.Contains("InitialAppConfigurator", (await program.Client.GetAsync("/")).RequestMessage!.RequestUri!.Query);

        var demo = await AddModule(program, "demo");
        await TrackAll(program, demo);

        var status = JObject.Parse(await program.Client.GetStringAsync("Dashboard/GetStatus"));
        Assert.Equal(("Critical", true), ((string)status["statusCode"], (bool)status["needsAttention"]));
        var dashboard = JObject.Parse(await program.Client.GetStringAsync("Dashboard/GetDashboard"));
        Assert.Contains(dashboard["servers"]!, s => s["state"]?["entities"]?.Any(e => (string)e["severity"] == "Critical") == true);

        (await program.Client.PostAsync("Dashboard/Focus", null)).EnsureSuccessStatusCode();
        status = JObject.Parse(await program.Client.GetStringAsync("Dashboard/GetStatus"));
        Assert.Equal(("Ok", true), ((string)status["statusCode"], (bool)status["inFocusMode"]));
        (await program.Client.PostAsync("Dashboard/UnFocus", null)).EnsureSuccessStatusCode();
        Assert.Equal("Critical", (string)JObject.Parse(await program.Client.GetStringAsync("Dashboard/GetStatus"))["statusCode"]);

        var created = await program.Client.GetAsync("Home/ServerConnectionUpdated?afterUpdateAction=CreateDashboard");
        Assert.Contains("page=EditDashboardEntityGroup", created.RequestMessage!.RequestUri!.Query);
        Assert.Equal(200, (int)(await program.Client.GetAsync("/")).StatusCode);
    }

    [Fact]
    public async Task SettingsAreKeptAcrossARestartAndABadProxyIsRefused()
    {
        // The updates server's stand-in names its seeded newer version, and none once the latest is the program's.
        using var standIns = RunningProgram.StandIns();
        var hosts = new Dictionary<string, string> { ["Hosts__UpdatesUrl"] = $"http://127.0.0.1:{standIns.Port}/api/updates/notification" };
        var program = RunningProgram.Jalrivan(NoService, environment: hosts);

        var status = JObject.Parse(await program.Client.GetStringAsync("api/app/GetAppStatus"));
        Assert.Equal("ok", (string)status["status"]);
        Assert.Equal("1.1.0", (string)JObject.Parse(await program.Client.GetStringAsync("api/app/GetAppUpdateNotification"))["version"]);
        (await standIns.Client.PostAsync("standin/updates?channel=stable", Json(new { version = status["appVersion"], notes = "This one" }))).EnsureSuccessStatusCode();
        Assert.Equal("null", await program.Client.GetStringAsync("api/app/GetAppUpdateNotification"));

        var settings = JObject.Parse(await program.Client.GetStringAsync("api/settings/GetAppSettings"));
        settings["proxyUrl"] = "ftp://proxy.local/";
        settings["manualProxyConfiguration"] = true;
        var refused = await program.Client.PostAsync("api/settings/SetAppSettings", Json(settings));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("InvalidArguments", (string)JObject.Parse(await refused.Content.ReadAsStringAsync())["error"]!["code"]);
        settings["proxyUrl"] = "http://proxy.local:3128/";
        settings["statusPollingInterval"] = 120;
        (await program.Client.PostAsync("api/settings/SetAppSettings", Json(settings))).EnsureSuccessStatusCode();
        var ui = JObject.Parse(await program.Client.GetStringAsync("api/settings/GetUiSettings"));
        ui["zoomFactor"] = 1.5;
        (await program.Client.PostAsync("api/settings/SetUiSettings", Json(ui))).EnsureSuccessStatusCode();
        (await program.Client.PostAsync("api/UserGuide/SetSuppression?key=tip&date=2030-01-02", null)).EnsureSuccessStatusCode();

        program.Dispose();
        using var restarted = RunningProgram.Jalrivan(NoService, program.Home);
        var read = JObject.Parse(await restarted.Client.GetStringAsync("api/settings/GetAppSettings"));
        Assert.Equal(("http://proxy.local:3128/", 120), ((string)read["proxyUrl"], (int)read["statusPollingInterval"]));
        Assert.Equal(1.5, (double)JObject.Parse(await restarted.Client.GetStringAsync("api/settings/GetUiSettings"))["zoomFactor"]);
        Assert.NotNull(JObject.Parse(await restarted.Client.GetStringAsync("api/UserGuide/GetSettings"))["suppressions"]!["tip"]);
    }

    [Fact]
    public async Task ModulesAreReorderedExportedImportedAndDeleted()
    {
        using var program = RunningProgram.Jalrivan(NoService);
        var first = await AddModule(program, "demo");
        var second = await AddModule(program, "demo");
        (await program.Client.PostAsync("servers/SetOrder", Json(new[] { second }))).EnsureSuccessStatusCode();

        var options = new { appSettings = true, dashboardSettings = true };
        var exported = await (await program.Client.PostAsync("api/settings/ExportSettings", Json(options))).Content.ReadAsStringAsync();
        Assert.Equal(new[] { second, first }, JObject.Parse(exported).SelectTokens("ServerSettings[*].Info.InstanceId").Select(t => (Guid)t));

        using var other = RunningProgram.Jalrivan(NoService);
        (await other.Client.PostAsync("api/settings/ImportSettings", Json($"{{\"settings\":{exported},\"importOptions\":{JToken.FromObject(options)}}}"))).EnsureSuccessStatusCode();
        var modules = JObject.Parse(await other.Client.GetStringAsync("Dashboard/GetDashboard"))["servers"]!.Select(s => (Guid)s["instanceId"]).ToList();
        Assert.Equal(new[] { second, first }, modules);

        (await program.Client.DeleteAsync($"api/modules/{first}")).EnsureSuccessStatusCode();
        (await program.Client.GetAsync($"Home/DeleteModule?instanceId={second}")).EnsureSuccessStatusCode();
        Assert.Empty(JObject.Parse(await program.Client.GetStringAsync("Dashboard/GetDashboard"))["servers"]!);
    }

    [Fact]
    public async Task TheTravisFormIsTakenOnlyWithTheTokenOfItsPage()
    {
        using var program = RunningProgram.Jalrivan(NoService);
        var page = await program.Client.GetAsync("Home/AddModule?moduleType=travis");
        var action = page.RequestMessage!.RequestUri!.AbsolutePath.Replace("EditConnectionSettings", "UpdateConnectionSettings");
        var form = new Dictionary<string, string> { ["ServerType"] = "OpenSource" };
        Assert.Equal(HttpStatusCode.BadRequest, (await program.Client.PostAsync(action, new FormUrlEncodedContent(form))).StatusCode);

        var posted = await program.PostForm(page.RequestMessage.RequestUri.PathAndQuery, action, form);
        Assert.Equal("/Workflow/ShowProgress", posted.RequestMessage!.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task EveryPageRenders()
    {
        using var program = RunningProgram.Jalrivan(NoService);
        foreach (var page in new[] { "Home/AddModule", "Home/EmptyPage", "Home/FeatureHighlights", "Home/Error", "Home/Settings", "?page=x" })
        {
            Assert.Contains("<html", await program.Client.GetStringAsync(page));
        }

        foreach (var type in new[] { "tfs", "vsts", "appveyor", "jenkins", "travis", "teamcity", "cs", "jira", "gitlab", "github" })
        {
            var response = await program.Client.GetAsync($"Home/AddModule?moduleType={type}");
            Assert.Contains("EditConnectionSettings", response.RequestMessage!.RequestUri!.AbsolutePath);
            Assert.Contains("<form", await response.Content.ReadAsStringAsync());
        }
    }
}
