using Jalrivan.Service.Clients;
using Jalrivan.Service.Clients.Events;
using Jalrivan.Tests.Libraries;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Web.Services;
using Web.Services.ActionCenter;
using Web.Services.Builds;
using Web.Services.Demo;
using Web.Services.PushMonitoring;
using Web.Services.Spaces;

namespace Jalrivan.Tests.Web;

/// <summary>
/// The module services wired as the program wires them, over a configuration in a temporary
/// folder; every module is a demo module.
/// </summary>
internal sealed class TestModules
{
    private static readonly IDataProtectionProvider DataProtection = new EphemeralDataProtectionProvider();

    public TestModules(string folder = null)
    {
        TestJson.EnsureInitialized();
        Folder = folder ?? Directory.CreateTempSubdirectory("jalrivan-test").FullName;
        Configuration = new ConfigurationManager(DataProtection, Folder);
        Configuration.Initialize(5010, "http://127.0.0.1:9/", true);
        Configuration.Start();
        var httpClients = new HttpClientFactory(Configuration);
        var hub = new ClientHubConnection(Configuration);
        var http = new HttpClient();
        var activities = new ActivitiesClient(Configuration.ServiceBaseUrl, http);
        var comments = new CommentsClient(Configuration.ServiceBaseUrl, http);
        var collaboration = new CollaborationManager(Configuration, httpClients, activities, comments,
            new ActivityStreamedRepository(hub, activities), new CommentsStreamedRepository(hub, comments), new SystemClock());
        var pollers = new SelfUpdatingServerAdapterFactory(Configuration, new DemoAdapters(),
            new SpaceNotificationManager(hub), new SystemClock());
        Modules = new ServerCollectionManager(Configuration, pollers, new DashboardContextManager(Configuration),
            collaboration, new SharedStateManager(Configuration, httpClients), null);
        Modules.Start();
    }

    public string Folder { get; }
    public ConfigurationManager Configuration { get; }
    public ServerCollectionManager Modules { get; }

    public TestModules Restart()
    {
        Modules.Stop();
        return new TestModules(Folder);
    }
}

internal class DemoAdapters : IServerAdapterFactory
{
    public IServerAdapter CreateAdapter(string type, string loggingInstanceId) => new DemoAdapter(loggingInstanceId);
}
