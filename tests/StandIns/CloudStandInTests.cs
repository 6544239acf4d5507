using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Common.V1;
using Jalrivan.Entities.Messages;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Entities.Teams;
using Jalrivan.Entities.Uri.V1;
using Jalrivan.Service.Clients;
using Jalrivan.Service.Clients.Events;
using Jalrivan.Tests.Jobs;
using Jalrivan.Tests.Libraries;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Web.Services;
using Xunit;

namespace Jalrivan.Tests.StandIns;

public sealed class StandInsFixture : IDisposable
{
    internal RunningProgram StandIns { get; } = RunningProgram.StandIns();

    public void Dispose() => StandIns.Dispose();
}

/// <summary>
/// The cloud service's stand-in, started as a process, driven through the program's own clients and
/// managers: each installation has the real ConfigurationManager in its own temporary data folder.
/// </summary>
public class CloudStandInTests : IClassFixture<StandInsFixture>
{
    private readonly RunningProgram standIns;

    public CloudStandInTests(StandInsFixture fixture)
    {
        TestJson.EnsureInitialized();
        standIns = fixture.StandIns;
    }

    [Fact]
    public async Task TwoClientsShareATeamAndAnActivityOfOneArrivesAtTheOtherThroughTheHub()
    {
        using Installation ann = new(standIns), bob = new(standIns);
        var annSignIn = await ann.SignIn("ann@builders.example");
        await bob.SignIn("bob@builders.example");
        await ann.Team.CreateTeam("Builders", null);
        await ann.Team.InviteTeamMember("bob@builders.example");
        var suggestion = Assert.Single(await bob.Team.DiscoverTeams());
        await bob.Team.JoinTeam(suggestion.Id);
        var team = await bob.Team.GetMyTeam(true);

        Assert.True(annSignIn.IsNewUser);
        Assert.Equal(("Builders", false), (suggestion.Name, suggestion.RequiresApproval));
        Assert.Equal([("ann@builders.example", TeamRole.Administrator), ("bob@builders.example", TeamRole.User)], team.Members.Select(m => (m.User.Email, m.Role.Value)));

        var activities = new ActivityStreamedRepository(bob.StartHub(), bob.Factory.CreateClient<ActivitiesClient>());
        await activities.Load();
        var target = new ServerTypeUri("tfs").AddServer("ci").AddSpace("Web").AddBuildDefinitionSection().AddBuildDefinition("42");
        var started = await ann.Factory.CreateClient<ActivitiesClient>().CreateActivityAsync(new Activity { Type = ActivityType.Investigate, TargetUri = target });

        RunningProgram.WaitUntil(() => activities.GetAllOrEmptyIfNotLoaded().Length > 0, TimeSpan.FromSeconds(10), "the activity from the hub");
        var arrived = Assert.Single(activities.GetAllOrEmptyIfNotLoaded());
        Assert.Equal((started.Id, target, "ann@builders.example", true), (arrived.Id, arrived.TargetUri, arrived.User.Email, arrived.InProgress));
    }

    [Fact]
    public async Task AWrongCodeAndAnUnnamedTeamAreRefusedAndTheSubscriptionIsUnpaidUntilTheTestSetsIt()
    {
        using Installation eve = new(standIns);
        await eve.Account.StartSignIn("eve@refusals.example");
        var wrongCode = await Assert.ThrowsAsync<ServiceException>(() => eve.Account.CompleteSignIn("12"));
        await eve.Account.CompleteSignIn(eve.CodeFor("eve@refusals.example"));
        var unnamed = await Assert.ThrowsAsync<ServiceException>(() => eve.Team.CreateTeam(" ", null));

        Assert.Equal((HttpStatusCode.BadRequest, ErrorCodes.InvalidVerificationCode), (wrongCode.HttpStatusCode, wrongCode.ErrorCode));
        Assert.Equal((HttpStatusCode.BadRequest, ErrorCodes.InvalidArguments), (unnamed.HttpStatusCode, unnamed.ErrorCode));
        Assert.Null(await eve.Team.GetMyTeam(true));

        await eve.Account.UpdateClientRegistration();
        Assert.Equal((FeatureLevel.Community, false, false), (eve.Subscriptions.SubscriptionInfo.FeatureLevel, eve.Subscriptions.SubscriptionInfo.HasActiveSubscription, eve.Subscriptions.SubscriptionInfo.TrialLockOut));

        var paid = new StringContent("{\"featureLevel\":\"Pro\",\"hasActiveSubscription\":true,\"statusDescription\":\"Set by the test\"}", Encoding.UTF8, "application/json");
        (await standIns.Client.PostAsync("standin/subscription?email=eve@refusals.example", paid)).EnsureSuccessStatusCode();
        await eve.Account.UpdateClientRegistration();
        Assert.Equal((FeatureLevel.Pro, true), (eve.Subscriptions.SubscriptionInfo.FeatureLevel, eve.Subscriptions.SubscriptionInfo.HasActiveSubscription));
    }

    /// <summary>
    /// One installation of the program, as far as the cloud service sees it.
    /// </summary>
    private sealed class Installation : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "jalrivan-standin-" + Guid.NewGuid().ToString("N"));
        private readonly RunningProgram standIns;
        private ClientHubConnection hub;

        public Installation(RunningProgram standIns)
        {
            this.standIns = standIns;
            Configuration = new ConfigurationManager(new EphemeralDataProtectionProvider(), folder);
            Configuration.Initialize(5010, $"http://127.0.0.1:{standIns.Port}/", true);
            Configuration.Start();
            var settings = Configuration.GetOrCreateSettings<AppSettings>();
            settings.ClientSecret = new ProtectedString(Guid.NewGuid().ToString("N"));
            Configuration.SaveSettings(settings);
            Factory = new JalrivanServiceClientFactory(Configuration);
            Subscriptions = new SubscriptionManager(Configuration);
            Account = new JalrivanAccountManager(Configuration, Factory.CreateClient<AccountApi30Client>(), Factory.CreateGenericClient(), Subscriptions, new ServiceCollection().BuildServiceProvider());
            Team = new JalrivanTeamManager(Factory.CreateGenericClient(), Configuration);
        }

        public ConfigurationManager Configuration { get; }
        public JalrivanServiceClientFactory Factory { get; }
        public SubscriptionManager Subscriptions { get; }
        public JalrivanAccountManager Account { get; }
        public JalrivanTeamManager Team { get; }

        public string CodeFor(string email) => standIns.WaitForOutput($"Verification code for {Regex.Escape(email)}: (\\d+)");

        public async Task<CompleteSignInResponse> SignIn(string email)
        {
            await Account.StartSignIn(email);
            return await Account.CompleteSignIn(CodeFor(email));
        }

        /// <summary>
        /// Returns once connected: the first connect raises Reconnected too, which unloads the
        /// repositories already loaded, so they are loaded after it.
        /// </summary>
        public ClientHubConnection StartHub()
        {
            hub = new ClientHubConnection(Configuration);
            using var connected = new ManualResetEventSlim();
            hub.Reconnected += (_, _) => connected.Set();
            hub.Start();
            Assert.True(connected.Wait(TimeSpan.FromSeconds(20)), "The hub did not connect");
            return hub;
        }

        public void Dispose()
        {
            hub?.Stop();
            Directory.Delete(folder, true);
        }
    }
}
