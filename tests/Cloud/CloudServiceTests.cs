using System.Net;
using System.Text.RegularExpressions;
using Jalrivan.Entities;
using Jalrivan.Entities.Common.V1;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Service.Clients;
using Jalrivan.Tests.Libraries;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Web.Services;
using Xunit;

namespace Jalrivan.Tests.Cloud;

/// <summary>
/// Stands for the cloud service on a free 127.0.0.1 port: records each request and answers
/// with the reply set for its path (204 where none is set).
/// </summary>
internal sealed class ServiceAnswer : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly Dictionary<string, (int Status, string Body)> replies = new();

    private ServiceAnswer(WebApplication app) => this.app = app;

    public List<(string Method, string Path, string Body, Dictionary<string, string> Headers)> Requests { get; } = new();

    public string BaseUrl => app.Urls.Single() + "/";

    public static async Task<ServiceAnswer> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var answer = new ServiceAnswer(builder.Build());
        answer.app.Run(answer.Answer);
        await answer.app.StartAsync();
        return answer;
    }

    public ServiceAnswer Reply(string path, string body, int status = 200)
    {
        replies[path] = (status, body);
        return this;
    }

    public JObject Body(int index) => JObject.Parse(Requests[index].Body);

    private async Task Answer(HttpContext context)
    {
        var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
        lock (Requests)
        {
            Requests.Add((context.Request.Method, context.Request.Path.Value, body, context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase)));
        }

        var (status, reply) = replies.GetValueOrDefault(context.Request.Path.Value, (204, null));
        context.Response.StatusCode = status;
        if (reply != null)
        {
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(reply);
        }
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();
}

/// <summary>
/// The account and team managers through the client factory, with the real ConfigurationManager
/// in a temporary data folder, against a local answer.
/// </summary>
public class CloudServiceTests : IAsyncLifetime
{
    private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "jalrivan-cloud-" + Guid.NewGuid().ToString("N"));
    private ServiceAnswer service;
    private ConfigurationManager configuration;
    private SubscriptionManager subscriptions;
    private JalrivanServiceClientFactory factory;

    public async Task InitializeAsync()
    {
        TestJson.EnsureInitialized();
        service = await ServiceAnswer.StartAsync();
        // The data folder is given as ConfigurationManager's own override instead of changing
        // HOME for the whole test process.
        configuration = new ConfigurationManager(new EphemeralDataProtectionProvider(), dataFolder);
        configuration.Initialize(5010, service.BaseUrl, true);
        configuration.Start();
        var appSettings = configuration.GetOrCreateSettings<AppSettings>();
        appSettings.ClientSecret = new ProtectedString("secret-1");
        configuration.SaveSettings(appSettings);
        subscriptions = new SubscriptionManager(configuration);
        factory = new JalrivanServiceClientFactory(configuration);
    }

    public async Task DisposeAsync()
    {
        await service.DisposeAsync();
        Directory.Delete(dataFolder, true);
    }

    private JalrivanAccountManager AccountManager() => new(configuration, factory.CreateClient<AccountApi30Client>(), factory.CreateGenericClient(),
        subscriptions, new ServiceCollection().BuildServiceProvider());

    private AppSettings Stored() => configuration.GetOrCreateSettings<AppSettings>(AppSettings.Key, true);

    [Fact]
    public async Task SignInStartsThenCompletesAndStoresTheUserAndEmail()
    {
        var userId = Guid.NewGuid();
        service.Reply("/api/v3.0/account/CompleteSignIn", $"{{\"userId\":\"{userId}\",\"email\":\"jo@example.com\",\"isNewUser\":false}}")
            .Reply("/api/v3.0/account/GetAccount", $"{{\"id\":\"{userId}\",\"email\":\"jo@example.com\",\"firstName\":\"Jo\"}}");
        var manager = AccountManager();

        await manager.StartSignIn("jo@example.com");
        var completed = await manager.CompleteSignIn("123456");

        Assert.Equal(("POST", "/api/v3.0/account/StartSignIn"), (service.Requests[0].Method, service.Requests[0].Path));
        Assert.Equal("Desktop", (string)service.Body(0)["signInType"]);
        Assert.Equal("123456", (string)service.Body(1)["verificationCode"]);
        Assert.Equal(("GET", "/api/v3.0/account/GetAccount"), (service.Requests[2].Method, service.Requests[2].Path));
        Assert.Equal(userId, completed.UserId);
        Assert.Equal(userId, Stored().JalrivanUser.Id);
        Assert.Equal("jo@example.com", configuration.JalrivanUserEmail);
        Assert.True(manager.IsSignedIn);
    }

    [Fact]
    public async Task CreateTeamStoresTheTeamIdTheServiceGave()
    {
        var teamId = Guid.NewGuid();
        service.Reply("/api/v1.0/teams/CreateTeam", $"{{\"id\":\"{teamId}\",\"name\":\"Builders\",\"members\":[]}}");
        var changed = 0;
        configuration.SettingsChanged += (_, e) => changed += e.New is AppSettings ? 1 : 0;

        await new JalrivanTeamManager(factory.CreateGenericClient(), configuration).CreateTeam("Builders", "example.com");

        Assert.Equal("POST", service.Requests[0].Method);
        Assert.Equal("Builders", (string)service.Body(0)["name"]);
        Assert.Equal("example.com", (string)service.Body(0)["autoApprovedDomain"]);
        Assert.Equal(teamId, Stored().TeamId);
        Assert.Equal(1, changed);
    }

    [Fact]
    public async Task RegistrationCarriesTheClientHeadersAndItsSubscriptionReachesTheSubscriptionManager()
    {
        service.Reply("/api/v1.0/clients/UpdateRegistration",
            "{\"subscription\":{\"hasActiveSubscription\":false,\"trialLockOut\":false,\"statusDescription\":\"No active subscription\",\"featureLevel\":\"Community\"}}");

        await AccountManager().UpdateClientRegistration();

        var (method, _, _, headers) = service.Requests.Single();
        var clientId = configuration.ClientId;
        Assert.Equal("POST", method);
        Assert.Equal($"ClientToken clientId={clientId:D},clientSecret=secret-1", headers["Authorization"]);
        Assert.Equal(clientId.ToString("N"), headers["X-Client-Id"]);
        Assert.Matches(new Regex("^sr[0-9a-f]{10}$"), headers["X-Request-Id"]);
        Assert.StartsWith("Jalrivan/", headers["User-Agent"]);
        Assert.Equal(clientId, (Guid)service.Body(0)["clientId"]);
        Assert.Equal("secret-1", (string)service.Body(0)["clientSecret"]);
        Assert.Equal(new SubscriptionInfo { StatusDescription = "No active subscription", FeatureLevel = FeatureLevel.Community }, subscriptions.SubscriptionInfo);
    }

    [Fact]
    public async Task AnErrorReplySurfacesAsServiceExceptionAndStoresNothing()
    {
        service.Reply("/api/v1.0/teams/JoinTeam", "{\"error\":{\"code\":\"TeamMembershipApprovalRequired\",\"message\":\"Ask an administrator\"}}", 403);

        var error = await Assert.ThrowsAsync<ServiceException>(() => new JalrivanTeamManager(factory.CreateGenericClient(), configuration).JoinTeam(Guid.NewGuid()));

        Assert.Equal((HttpStatusCode.Forbidden, "TeamMembershipApprovalRequired", "Ask an administrator"), (error.HttpStatusCode, error.ErrorCode, error.Message));
        Assert.Equal(Guid.Empty, Stored().TeamId);
    }
}
