using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalrivan.Tests.Jobs;

public class StartTests
{
    [Fact]
    public async Task TheProgramStartsWithoutItsCloudServiceAndServesItsStatusAndSwagger()
    {
        using var program = RunningProgram.Jalrivan($"http://127.0.0.1:{RunningProgram.FreePort()}/");

        var status = JObject.Parse(await program.Client.GetStringAsync("api/app/GetAppStatus"));
        Assert.False(string.IsNullOrEmpty((string)status["status"]));
        var swagger = JObject.Parse(await program.Client.GetStringAsync("swagger/v1/swagger.json"));
        Assert.NotNull(swagger["paths"]!["/api/app/GetAppStatus"]);
        (await program.Client.GetAsync("swagger-ui/index.html")).EnsureSuccessStatusCode();
        foreach (var origin in new[] { "http://evil.example", $"http://127.0.0.1:{program.Port}" })
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/app/GetAppStatus") { Headers = { { "Origin", origin } } };
            var allowed = (await program.Client.SendAsync(request)).Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
            Assert.Equal(origin.Contains("evil") ? null : origin, allowed);
        }

        var data = Path.Combine(program.Home, ".config", "Jalrivan", "Data");
        Assert.Equal(program.Port.ToString(), File.ReadAllText(Path.Combine(data, "app.port")).Trim());
        Assert.Contains("\"ClientSecret\"", File.ReadAllText(Path.Combine(data, "settings", "App.json")));
    }

    [Fact]
    public void TheProgramExitsWhenTheTrayProcessEnds()
    {
        using var tray = Process.Start("sleep", "600");
        using var program = RunningProgram.Jalrivan($"http://127.0.0.1:{RunningProgram.FreePort()}/", extra: $"--tray-pid {tray.Id}");

        tray.Kill();
        RunningProgram.WaitUntil(() => program.HasExited, TimeSpan.FromSeconds(30), "the program to exit");
    }
}
