using System.Net;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Service.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalrivan.Tests.Libraries;

public class ApiErrorHandlingMiddlewareTests
{
    private static async Task<HttpClient> StartAsync()
    {
        TestJson.EnsureInitialized();
        var host = await new HostBuilder().ConfigureWebHost(web => web.UseTestServer().Configure(app =>
        {
            app.UseMiddleware<ApiErrorHandlingMiddleware>();
            app.Run(context => context.Request.Path.Value.ToLowerInvariant() switch
            {
                "/api/missing" => throw new ServiceException(HttpStatusCode.NotFound, "NotFound", "No such thing"),
                _ => throw new InvalidOperationException("boom"),
            });
        })).StartAsync();
        return host.GetTestClient();
    }

    [Fact]
    public async Task AServiceExceptionKeepsItsStatusAndCodeAndTheRequestIdIsEchoed()
    {
        var client = await StartAsync();
        var request = new HttpRequestMessage(HttpMethod.Get, "/API/missing");
        request.Headers.Add("X-Request-Id", "r-1");

        var response = await client.SendAsync(request);

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal("r-1", response.Headers.GetValues("X-Request-Id").Single());
        var error = JObject.Parse(await response.Content.ReadAsStringAsync())["error"];
        Assert.Equal(("NotFound", "No such thing"), ((string)error["code"], (string)error["message"]));
    }

    [Fact]
    public async Task AnyOtherExceptionIsAnInternalErrorAndOtherPathsAreNotHandled()
    {
        var client = await StartAsync();

        var response = await client.GetAsync("/api/other");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.False(response.Headers.Contains("X-Request-Id"));
        var error = JObject.Parse(await response.Content.ReadAsStringAsync())["error"];
        Assert.Equal("Internal", (string)error["code"]);
        Assert.DoesNotContain("boom", (string)error["message"]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetAsync("/apis"));
    }
}
