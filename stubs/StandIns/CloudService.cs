// Stand-in for the maker's cloud service (by default https://service.jalrivan.io/): the REST api under
// /api that the program's cloud clients call (Jalrivan.Service.Clients WebApiClients.cs, 005 JalrivanAccountManager,
// JalrivanTeamManager, SharedStateManager, ClientStateReporter, Teams/JalrivanServiceAdapter, HttpTarget,
// ClientDiagnosticService), api/v1/authenticate, the OAuth broker that the Azure DevOps and Travis
// connections open in the browser, and the SignalR hub api/v1.0/ClientEvents (ClientEventsHub.cs).
// This file: the plumbing (state, identity, error replies), accounts, client registration, teams, the
// broker and the test controls under /standin; CloudService.Collaboration.cs: the team's shared data.
// Everything is kept in memory and every answer is computed from it.
using System.Net;
using Jalrivan.Common;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Events.V1;
using Jalrivan.Entities.Messages;
using Jalrivan.Entities.ServerApi;
using Jalrivan.Entities.Teams;
using Jalrivan.Entities.Teams.State;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns;

public static partial class CloudService
{
    /// <summary>
    /// One request changes the state at a time, and the hub events it raises are sent before the next
    /// one starts, so each team's events go out in the order of their revisions.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly Dictionary<Guid, ClientRecord> Clients = new();
    private static readonly List<JalrivanUser> Users = new();
    private static readonly List<TeamRecord> Teams = new();
    private static readonly Dictionary<string, SubscriptionInfo> Subscriptions = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Guid> AccessCodes = new();
    private static IHubContext<ClientEventsHub> hub;

    /// <summary>
    /// The access and refresh tokens the OAuth broker handed out, for the stand-ins of the servers they
    /// open; changed under the gate, so read it through Locked.
    /// </summary>
    public static HashSet<string> IssuedTokens { get; } = new();

    private static JsonSerializerSettings Json => JsonSerializerUtils.DefaultApiSettings;

    public static void MapCloudService(this WebApplication app)
    {
        hub = app.Services.GetRequiredService<IHubContext<ClientEventsHub>>();
        reportFolder = Path.Combine(app.Configuration["DataFolder"] ?? Path.Combine(Path.GetTempPath(), "jalrivan-standins", Environment.ProcessId.ToString()), "diagnostics");
        app.MapHub<ClientEventsHub>("/api/v1.0/ClientEvents");
        var api = app.MapGroup("/api");
        MapAccount(api);
        MapTeams(api);
        MapCollaboration(api);
        MapSpacesAndDiagnostics(api);

        // Test controls, not part of the service: a user's subscription (unpaid until set here) and
        // what the service was told.
        app.Serve("/standin/subscription", c => Subscriptions[c.Query("email") ?? throw Invalid("email is required")] = c.Body<SubscriptionInfo>());
        app.Serve("/standin/usageEvents", _ => UsageEvents);
        MapChangedEntity(app);
    }

    private static void MapAccount(IEndpointRouteBuilder api)
    {
        const string account = "v3.0/account/";
        api.Serve(account + "StartSignIn", c =>
        {
            var email = c.Body<SignInRequest>().Email?.Trim();
            var client = Identify(c.Http, register: true) ?? throw NoClient();
            if (email == null || !email.Contains('@'))
            {
                throw Invalid("An email address is required");
            }

            (client.PendingEmail, client.PendingCode) = (email, Random.Shared.Next(100000, 1000000).ToString());
            Console.WriteLine($"Verification code for {email}: {client.PendingCode}");
            return null;
        });
        api.Serve(account + "CompleteSignIn", c =>
        {
            var client = c.Client;
            if (client.PendingCode == null || c.Body<CompleteSignInRequest>().VerificationCode?.Trim() != client.PendingCode)
            {
                throw Fail(HttpStatusCode.BadRequest, ErrorCodes.InvalidVerificationCode, "The verification code is not the one sent");
            }

            var user = Users.FirstOrDefault(u => SameText(u.Email, client.PendingEmail));
            var isNewUser = user == null;
            if (isNewUser)
            {
                Users.Add(user = new JalrivanUser { Id = Guid.NewGuid(), Email = client.PendingEmail, DisplayName = client.PendingEmail });
            }

            (client.User, client.PendingCode) = (user, null);
            return new CompleteSignInResponse { UserId = user.Id, Email = user.Email, IsNewUser = isNewUser };
        });
        api.Serve(account + "GetAccount", c => c.User);
        api.Serve(account + "UpdateAccount", c =>
        {
            var request = c.Body<UpdateAccountRequest>();
            if (string.IsNullOrWhiteSpace(request.FirstName) || string.IsNullOrWhiteSpace(request.LastName))
            {
                throw Invalid("First and last name are required");
            }

            var user = c.User;
            (user.FirstName, user.LastName, user.DisplayName) = (request.FirstName.Trim(), request.LastName.Trim(), $"{request.FirstName.Trim()} {request.LastName.Trim()}");
            return null;
        });
        api.Serve(account + "SignOut", c =>
        {
            c.Client.User = null;
            return null;
        });
        api.Serve(account + "GetAccessCode", c =>
        {
            var code = Guid.NewGuid().ToString("N");
            AccessCodes[code] = c.User.Id;
            return new AccessCodeResponse { AccessCode = code };
        });

        // Opened in the browser with a code from GetAccessCode, which it spends.
        foreach (var path in new[] { "v1/authenticate", "v1/authenticate/forSupport" })
        {
            api.Serve(path, c => AccessCodes.Remove(c.Query("accessCode") ?? "")
                ? Results.Redirect(c.Query("redirectUrl") ?? throw Invalid("redirectUrl is required"))
                : throw Fail(HttpStatusCode.Unauthorized, ErrorCodes.Unauthorized, "Unknown or spent access code"));
        }

        api.Serve("v1.0/clients/UpdateRegistration", c =>
        {
            var registration = c.Body<UpdateClientRegistrationMessage>();
            var client = Identify(c.Http, register: true) ?? throw NoClient();
            if (registration.ClientId != client.Id)
            {
                throw Invalid("The registration is for another client");
            }

            client.Registration = registration;
            return new ClientInfoResponse { ClientId = client.Id, User = client.User, Subscription = SubscriptionOf(client.User) };
        });

        // The OAuth broker: sends the browser back to the program's callback (port localport) with a
        // token it issues; the workflow id travels as requestid.
        api.Serve("oauth/RequestAuthorization", c =>
        {
            var port = int.Parse(c.Query("localport") ?? throw Invalid("localport is required"));
            var (token, refresh) = ("standin-" + Guid.NewGuid().ToString("N"), "standin-refresh-" + Guid.NewGuid().ToString("N"));
            IssuedTokens.Add(token);
            IssuedTokens.Add(refresh);
            var callback = c.Query("service") == "vsts" ? "vsts" : "travis";
            return Results.Redirect($"http://127.0.0.1:{port}/{callback}/RecieveAccessToken?requestid={Uri.EscapeDataString(c.Query("requestid") ?? "")}" +
                                    $"&accesstoken={token}&refreshtoken={refresh}&tokentype=bearer&expiresin=3600");
        });
    }

    private static SubscriptionInfo SubscriptionOf(JalrivanUser user) =>
        user != null && Subscriptions.TryGetValue(user.Email, out var subscription)
            ? subscription
            : new SubscriptionInfo { FeatureLevel = FeatureLevel.Community, StatusDescription = "Community edition: no active subscription" };

    /// <summary>
    /// A user is in one team at most; an invitation is a member without a user yet. Each change of
    /// a team's members goes to the team's hub group as a team event carrying the team.
    /// </summary>
    private static void MapTeams(IEndpointRouteBuilder api)
    {
        const string teams = "v1.0/teams/";
        api.Serve(teams + "CreateTeam", c =>
        {
            var request = c.Body<TeamRequest>();
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                throw Invalid("A team needs a name");
            }

            var user = c.User;
            Leave(c);
            var team = new TeamRecord { Name = request.Name.Trim(), Domain = request.AutoApprovedDomain?.Trim() };
            team.Members.Add(new TeamMember { User = user, Email = user.Email, Role = TeamRole.Administrator });
            Teams.Add(team);
            return team.ToTeam();
        });
        api.Serve(teams + "DiscoverTeams", c =>
        {
            var user = c.User;
            return Teams.Where(t => t != TeamOf(user) && (MayJoin(t, user) || t.Members.Any(m => SameText(Domain(m.Email), Domain(user.Email)))))
                .Select(t => new TeamSuggestion { Id = t.Id, Name = t.Name, RequiresApproval = !MayJoin(t, user) }).ToList();
        });
        api.Serve(teams + "JoinTeam", c =>
        {
            var (user, team) = (c.User, FindTeam(c.Body<TeamRequest>().TeamId));
            if (!MayJoin(team, user))
            {
                throw Fail(HttpStatusCode.Forbidden, ErrorCodes.TeamMembershipApprovalRequired, "An administrator of the team has to approve or invite you");
            }

            if (TeamOf(user) != team)
            {
                Leave(c);
                team.Members.RemoveAll(m => SameText(m.Email, user.Email));
                team.Members.Add(new TeamMember { User = user, Email = user.Email, Role = TeamRole.User });
                team.Requests.Remove(user.Email);
                c.Send(team, EventAction.Updated, team.ToTeam());
            }

            return null;
        });
        api.Serve(teams + "RequestTeamMembership", c =>
        {
            FindTeam(c.Body<TeamRequest>().TeamId).Requests.Add(c.User.Email);
            return null;
        });
        api.Serve(teams + "LeaveTeam", c =>
        {
            _ = c.Team;
            Leave(c);
            return null;
        });
        api.Serve(teams + "InviteTeamMember", c =>
        {
            var (team, email) = (c.Team, c.Body<TeamRequest>().Email?.Trim());
            if (email == null || !email.Contains('@'))
            {
                throw Invalid("An email address is required");
            }

            if (!team.Members.Any(m => SameText(m.Email, email)))
            {
                team.Members.Add(new TeamMember { Email = email, Role = TeamRole.User });
                c.Send(team, EventAction.Updated, team.ToTeam());
            }

            return null;
        });
        api.Serve(teams + "GetMyTeam", c => TeamOf(c.User)?.ToTeam());
    }

    private static TeamRecord TeamOf(JalrivanUser user) => Teams.FirstOrDefault(t => t.Members.Any(m => m.User?.Id == user.Id));

    internal static Guid? TeamIdOf(ClientRecord client) => client.User == null ? null : TeamOf(client.User)?.Id;

    private static TeamRecord FindTeam(Guid id) => Teams.FirstOrDefault(t => t.Id == id) ?? throw Fail(HttpStatusCode.NotFound, ErrorCodes.NotFound, "No such team");

    private static bool MayJoin(TeamRecord team, JalrivanUser user) =>
        team.Members.Any(m => m.User == null && SameText(m.Email, user.Email)) || (team.Domain != null && SameText(team.Domain, Domain(user.Email)));

    private static void Leave(Call c)
    {
        var team = TeamOf(c.User);
        if (team != null)
        {
            team.Members.RemoveAll(m => m.User?.Id == c.User.Id);
            c.Send(team, EventAction.Updated, team.ToTeam());
        }
    }

    private static string Domain(string email) => email?[(email.IndexOf('@') + 1)..];

    private static bool SameText(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The client named by the "ClientToken clientId=...,clientSecret=..." header. An unknown client is
    /// registered with that secret where register is set, and is null elsewhere; a wrong secret is refused.
    /// </summary>
    internal static ClientRecord Identify(HttpContext http, bool register)
    {
        const string scheme = "ClientToken ";
        var header = http.Request.Headers.Authorization.ToString();
        var parts = header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)
            ? header[scheme.Length..].Split(',').Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>();
        var secret = parts.GetValueOrDefault("clientSecret");
        if (!Guid.TryParse(parts.GetValueOrDefault("clientId"), out var id) || string.IsNullOrEmpty(secret))
        {
            return null;
        }

        if (Clients.TryGetValue(id, out var client))
        {
            return client.Secret == secret ? client : throw Fail(HttpStatusCode.Unauthorized, ErrorCodes.InvalidClientSecret, "The client secret is not this client's");
        }

        return register ? Clients[id] = new ClientRecord { Id = id, Secret = secret } : null;
    }

    internal static async Task<T> Locked<T>(Func<T> action)
    {
        await Gate.WaitAsync();
        try
        {
            return action();
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Maps path (any verb) to handler, run under the gate. The reply is written as JSON (an IResult as
    /// it is, nothing as 204); a refusal as the service's error reply with X-Error-Code.
    /// </summary>
    private static void Serve(this IEndpointRouteBuilder routes, string path, Func<Call, object> handler) => routes.Map(path, async http =>
    {
        var form = http.Request.HasFormContentType ? await http.Request.ReadFormAsync() : null;
        var call = new Call(http, form == null ? await new StreamReader(http.Request.Body).ReadToEndAsync() : null, form);
        object reply;
        await Gate.WaitAsync();
        try
        {
            reply = handler(call);
            reply = reply is IResult or null ? reply : JsonConvert.SerializeObject(reply, Json);
            await Task.WhenAll(call.Sends);
        }
        catch (Exception e) when (e is ServiceException or JsonException or FormatException or ArgumentException)
        {
            var error = e as ServiceException ?? Invalid(e.Message);
            http.Response.StatusCode = (int)error.HttpStatusCode;
            http.Response.Headers[ResponseHeaders.XErrorCode] = error.ErrorCode;
            reply = JsonConvert.SerializeObject(new ErrorResponse { Error = new ErrorDetails { Code = error.ErrorCode, Message = error.Message } }, Json);
        }
        finally
        {
            Gate.Release();
        }

        if (http.Request.Headers.TryGetValue(RequestHeaders.XRequestId, out var requestId))
        {
            http.Response.Headers[RequestHeaders.XRequestId] = requestId;
        }

        await (reply is IResult result ? result.ExecuteAsync(http) : WriteJson(http, (string)reply));
    });

    private static Task WriteJson(HttpContext http, string json)
    {
        if (json == null)
        {
            http.Response.StatusCode = StatusCodes.Status204NoContent;
            return Task.CompletedTask;
        }

        http.Response.ContentType = "application/json";
        return http.Response.WriteAsync(json);
    }

    private static ServiceException Fail(HttpStatusCode status, string code, string message) => new(status, code, message);

    private static ServiceException Invalid(string message) => Fail(HttpStatusCode.BadRequest, ErrorCodes.InvalidArguments, message);

    private static ServiceException NoClient() => Fail(HttpStatusCode.Unauthorized, ErrorCodes.Unauthorized, "No client in the Authorization header");

    /// <summary>
    /// One request: its body, and the caller's client, user and team, each refused with the service's
    /// error where missing.
    /// </summary>
    private sealed class Call(HttpContext http, string text, IFormCollection form)
    {
        public HttpContext Http => http;
        public IFormCollection Form => form;
        public List<Task> Sends { get; } = new();
        public ClientRecord Client => Identify(http, register: false) ?? throw NoClient();
        public JalrivanUser User => Client.User ?? throw Fail(HttpStatusCode.Unauthorized, ErrorCodes.UserRequired, "Sign in first");
        public TeamRecord Team => TeamOf(User) ?? throw Fail(HttpStatusCode.Forbidden, ErrorCodes.TeamMembershipRequired, "Join a team first");

        public string Query(string name) => http.Request.Query[name].FirstOrDefault();

        public Guid QueryGuid(string name) => Guid.Parse(Query(name) ?? throw Invalid(name + " is required"));

        public T Body<T>() => JsonConvert.DeserializeObject<T>(text ?? "", Json) ?? throw Invalid("A body is required");

        /// <summary>
        /// Broadcasts a change of the team's data to the team's hub group with the team's next revision.
        /// </summary>
        public void Send(TeamRecord team, EventAction action, IEventContent content) =>
            Sends.Add(hub.Clients.Group(TeamGroup(team.Id)).SendAsync("ReceiveTeamEvent", new Event(++team.Revision, action, content)));
    }

    private sealed record TeamRequest(string Name, string AutoApprovedDomain, Guid TeamId, string Email);

    internal sealed class ClientRecord
    {
        public Guid Id { get; init; }
        public string Secret { get; init; }
        public JalrivanUser User { get; set; }
        public string PendingEmail { get; set; }
        public string PendingCode { get; set; }
        public UpdateClientRegistrationMessage Registration { get; set; }
    }

    private sealed class TeamRecord
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; init; }
        public string Domain { get; init; }
        public List<TeamMember> Members { get; } = new();
        public HashSet<string> Requests { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The team's one revision counter for its dashboards, activities and comments.
        /// </summary>
        public long Revision { get; set; }
        public Dictionary<Guid, Activity> Activities { get; } = new();
        public Dictionary<Guid, Comment> Comments { get; } = new();
        public Dictionary<Guid, DashboardInfo> Dashboards { get; } = new();
        public Dictionary<Guid, JObject> DashboardSettings { get; } = new();

        /// <summary>
        /// The presence of the team's users, newest report per user, and its own revision.
        /// </summary>
        public Dictionary<Guid, ClientState> States { get; } = new();
        public long StateRevision { get; set; }

        public Team ToTeam() => new() { Id = Id, Name = Name, Members = Members.ToArray() };
    }
}
