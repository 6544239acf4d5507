using Jalrivan.Tests.Libraries;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Web.Services;

namespace Jalrivan.Tests.Adapters;

/// <summary>
/// A Kestrel app on a free 127.0.0.1 port that answers every request through the test's handler
/// and records each one as "METHOD /path?query" with a copy of its headers.
/// </summary>
internal sealed class LocalServer : IAsyncDisposable
{
    private readonly WebApplication app;

    private LocalServer(WebApplication app)
    {
        this.app = app;
    }

    public List<string> Requests { get; } = new();
    public List<IHeaderDictionary> RequestHeaders { get; } = new();
    public string Url => app.Urls.First() + "/";

    public static async Task<LocalServer> Start(Func<HttpContext, Task> handler)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var server = new LocalServer(builder.Build());
        server.app.Run(context =>
        {
            lock (server.Requests)
            {
                server.Requests.Add(context.Request.Method + " " + context.Request.Path + context.Request.QueryString);
                server.RequestHeaders.Add(new HeaderDictionary(context.Request.Headers.ToDictionary(h => h.Key, h => h.Value)));
            }
            return handler(context);
        });
        await server.app.StartAsync();
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    /// <summary>
    /// The configuration and HTTP client factory the program gives adapters, over a temporary
    /// folder.
    /// </summary>
    public static (ConfigurationManager Configuration, HttpClientFactory HttpClients) AdapterServices()
    {
        TestJson.EnsureInitialized();
        var configuration = new ConfigurationManager(new EphemeralDataProtectionProvider(), Directory.CreateTempSubdirectory("jalrivan-adapters").FullName);
        configuration.Initialize(5010, "http://127.0.0.1:9/", true);
        configuration.Start();
        return (configuration, new HttpClientFactory(configuration));
    }
}
