using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.Http;
using Web.Models;
using Web.Services.Builds;
using Web.Services.Tfs;
using Xunit;

namespace Jalrivan.Tests.Adapters;

public class TfsAdapterTests
{
    private const string UserId = "6e26e290-a544-4072-b93f-1bf059024070";

    private static async Task<(LocalServer Server, MultiVersionTfsAdapter Adapter)> Start()
    {
        var server = await LocalServer.Start(context =>
        {
            var path = context.Request.Path.Value;
            if (path.EndsWith("/_apis/connectionData"))
                return context.Response.WriteAsync($$"""{"authorizedUser":{"id":"{{UserId}}","providerDisplayName":"Ann"},"instanceId":"{{Guid.NewGuid()}}"}""");
            if (path.EndsWith("/_apis/build/builds"))
                return context.Response.WriteAsync("""
                    {"value":[
                     {"id":12,"status":"inProgress","sourceBranch":"refs/heads/main","repository":{"type":"TfsGit"},"_links":{"web":{"href":"http://tfs/b/12"}}},
                     {"id":11,"status":"completed","result":"failed","sourceBranch":"refs/heads/main","requestedFor":{"id":"u","displayName":"Bo"},"_links":{"web":{"href":"http://tfs/b/11"}}},
                     {"id":10,"status":"completed","result":"succeeded","sourceBranch":"$/Project","repository":{"type":"TfsVersionControl"}}]}
                    """);
            return context.Response.WriteAsync("""{"value":[]}""");
        });
        var (configuration, httpClients) = LocalServer.AdapterServices();
        var adapter = new MultiVersionTfsAdapter(configuration, "tfs-test", httpClients);
        adapter.SetConnectionSettings(new TfsConnectionSettings
        {
            CollectionUrl = server.Url + "tfs/DefaultCollection",
            Credentials = new PasswordCredentials("", "token")
        });
        return (server, adapter);
    }

    [Fact]
    public async Task Tfs2015BuildsAreGroupedBySourceBranchWithTfvcBuildsUnderDefault()
    {
        var (server, adapter) = await Start();
        await using var _ = server;

        var state = await adapter.GetState(StateUtils.GetSingleBuildDefintionRequest("tfs", "Project", "5"), CancellationToken.None);

        var branches = state.Spaces.Single().BuildDefinitions.Single().Branches;
        var main = branches.Single(b => b.Id == "main").Builds;
        Assert.Equal(new[] { BuildStatus.Failed, BuildStatus.Running }, main.Select(b => b.Status));
        Assert.Equal("Bo", main[0].TriggeredByUser.DisplayName);
        Assert.Equal("http://tfs/b/12", main[1].WebUrl);
        Assert.Equal(BuildStatus.Succeeded, branches.Single(b => b.Id == "~default").Builds.Single().Status);
        Assert.Contains("GET /tfs/DefaultCollection/Project/_apis/build/builds?api-version=2.0&definitions=5&$top=25", server.Requests);
    }

    [Fact]
    public async Task NotificationsCallsSetUpTheVersionAdapterLikeEveryOtherCall()
    {
        var (server, adapter) = await Start();
        await using var _ = server;

        // The version adapters leave notifications to the base adapter, which throws; what counts is that each call probed its server.
        await Record.ExceptionAsync(() => adapter.EnableNotifications([], []));
        adapter.SetConnectionSettings(new TfsConnectionSettings { CollectionUrl = server.Url + "tfs/Other", Credentials = new PasswordCredentials("", "token") });
        await Record.ExceptionAsync(() => adapter.DisableNotifications([]));

        Assert.Equal(new[] { "/tfs/DefaultCollection/", "/tfs/Other/" }, server.Requests.Select(r => r.Split(' ')[1].Split("_apis")[0]).Distinct());
    }
}
