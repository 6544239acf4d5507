using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.Http;
using Web.Models;
using Web.Services.TeamCity;
using Xunit;

namespace Jalrivan.Tests.Adapters;

public class TeamCityAdapterTests
{
    [Fact]
    public async Task CompactDatesWithEitherOffsetFormAreRead()
    {
        await using var server = await LocalServer.Start(context => context.Response.WriteAsync(
            context.Request.Path.Value.EndsWith("/server")
                ? """{"versionMajor":2024,"versionMinor":3,"internalId":"tc","version":"2024.03"}"""
                : """{"build":[{"id":7,"number":"7","status":"SUCCESS","state":"finished","buildTypeId":"bt","branchName":"refs/heads/main","startDate":"20240102T030405+0000","finishDate":"20240102T051005+02:00"}]}"""));
        var (configuration, httpClients) = LocalServer.AdapterServices();
        var adapter = new TeamCityAdapter(configuration, "teamcity-test", httpClients);
        adapter.SetConnectionSettings(new TeamCityConnectionSettings { ServerUrl = server.Url });

        var state = await adapter.GetState(StateUtils.GetSingleBuildDefintionRequest("tc", "project", "bt"), CancellationToken.None);

        var build = state.Spaces.Single().BuildDefinitions.Single().Branches.Single(b => b.Id == "main").Builds.Single();
        var start = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);
        Assert.Equal(start.LocalDateTime, build.StartTime);
        Assert.Equal(start.AddMinutes(6).LocalDateTime, build.FinishTime);
        Assert.StartsWith("GET /guestAuth/app/rest/builds?locator=count:", server.Requests.Last());
    }

    [Fact]
    public async Task AfterTheSettingsMoveToAnotherServerItsIdentityVersionAndUserAreRead()
    {
        static Task<LocalServer> Serve(string id, int major, string name) => LocalServer.Start(context =>
        {
            var path = context.Request.Path.Value;
            return context.Response.WriteAsync(path.EndsWith("/server") ? $$"""{"versionMajor":{{major}},"versionMinor":1,"internalId":"{{id}}"}"""
                : path.EndsWith("/projects") ? """{"project":[]}""" : path.EndsWith("/buildTypes") ? """{"buildType":[]}""" : $$"""{"username":"ann","name":"{{name}}"}""");
        });
        await using var old = await Serve("old", 9, "Ann Old");
        await using var current = await Serve("new", 2024, "Ann New");
        var (configuration, httpClients) = LocalServer.AdapterServices();
        var adapter = new TeamCityAdapter(configuration, "teamcity-test", httpClients);
        adapter.SetConnectionSettings(new TeamCityConnectionSettings { ServerUrl = old.Url, Credentials = new PasswordCredentials("ann", "pw") });
        await adapter.GetMetadata(CancellationToken.None);

        adapter.SetConnectionSettings(new TeamCityConnectionSettings { ServerUrl = current.Url, Credentials = new PasswordCredentials("ann", "pw") });
        var metadata = await adapter.GetMetadata(CancellationToken.None);
        await adapter.GetState(StateUtils.GetSingleBuildDefintionRequest("new", "project", "bt"), CancellationToken.None);

        Assert.Equal(("new", "2024.1", "Ann New"), (metadata.Id, metadata.ServerVersion, metadata.CurrentUser.DisplayName));
        Assert.Contains(",failedToStart:any", current.Requests.Last());
    }
}
