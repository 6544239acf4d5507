using Jalrivan.Entities.Connector.V1;
using Microsoft.AspNetCore.Http;
using Web.Models;
using Web.Services.Jira;
using Xunit;

namespace Jalrivan.Tests.Adapters;

public class JiraAdapterTests
{
    [Fact]
    public async Task ACloudServerWithoutTheEnhancedSearchFallsBackToTheLegacyOneAndKeepsIt()
    {
        await using var server = await LocalServer.Start(context =>
        {
            switch (context.Request.Path.Value)
            {
                case "/rest/api/2/serverInfo":
                    return context.Response.WriteAsync("""{"baseUrl":"http://jira","version":"1001.0.0","versionNumbers":[1001,0,0],"deploymentType":"Cloud"}""");
                case "/rest/api/2/myself":
                    return context.Response.WriteAsync("""{"accountId":"a1","displayName":"Ann"}""");
                case "/rest/api/2/search":
                    return context.Response.WriteAsync("""{"issues":[{"key":"J-1","fields":{"summary":"Broken","updated":"2024-01-02T03:04:05.000+0000","creator":{"accountId":"c1","displayName":"Cy"}},"changelog":{"histories":[]}}]}""");
                default:
                    context.Response.StatusCode = 404;
                    return Task.CompletedTask;
            }
        });
        var (configuration, _) = LocalServer.AdapterServices();
        var adapter = new JiraAdapter(configuration, "jira-test");
        adapter.SetConnectionSettings(new JiraConnectionSettings { ServerUrl = server.Url, Credentials = new PasswordCredentials("ann", "secret") });
        var request = new ServerStateRequest
        {
            Id = "jira",
            Spaces = new List<SpaceStateRequest> { new() { Id = JiraAdapter.FiltersSpaceId, WorkItemQueries = new List<WorkItemQueryRequest> { new() { Id = "10001" } } } }
        };

        await adapter.GetState(request, CancellationToken.None);
        var state = await adapter.GetState(request, CancellationToken.None);

        var issue = state.Spaces.Single().WorkItemQueries.Single().WorkItems.Single();
        Assert.Equal("Cy", issue.LastChangeBy.DisplayName);
        Assert.Equal("http://jira/browse/J-1", issue.WebUrl);
        var searches = server.Requests.Where(r => r.Contains("search")).Select(r => r.Split('?')[0]);
        Assert.Equal(new[] { "GET /rest/api/3/search/jql", "GET /rest/api/2/search", "GET /rest/api/2/search" }, searches);
        Assert.Contains("GET /rest/api/2/search?maxResults=50&jql=filter%3d10001&fields=summary,updated,key,creator&expand=changelog", server.Requests);
    }
}
