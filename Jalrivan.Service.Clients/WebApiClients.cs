using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Jalrivan.Entities;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Messages;
using Jalrivan.Entities.Teams.State;

// The typed clients of the cloud service. Routes follow the literal paths in the code:
// api/v{version}/{controller}/{Method}; calls that change state, deletes included, are POSTs.
namespace Jalrivan.Service.Clients
{
    public class AccountApi30Client : ServiceClientBase, IAccountApi30Client
    {
        private const string Route = "api/v3.0/account/";

        public AccountApi30Client(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        public Task<JalrivanUser> GetAccountAsync() => GetAccountAsync(CancellationToken.None);
        public Task<JalrivanUser> GetAccountAsync(CancellationToken cancellationToken) => SendAsync<JalrivanUser>(HttpMethod.Get, Route + "GetAccount", null, cancellationToken);
        public Task UpdateAccountAsync(UpdateAccountRequest body) => UpdateAccountAsync(body, CancellationToken.None);
        public Task UpdateAccountAsync(UpdateAccountRequest body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "UpdateAccount", body, null, cancellationToken);
        public Task StartSignInAsync(SignInRequest body) => StartSignInAsync(body, CancellationToken.None);
        public Task StartSignInAsync(SignInRequest body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "StartSignIn", body, null, cancellationToken);
        public Task<CompleteSignInResponse> CompleteSignInAsync(CompleteSignInRequest body) => CompleteSignInAsync(body, CancellationToken.None);
        public Task<CompleteSignInResponse> CompleteSignInAsync(CompleteSignInRequest body, CancellationToken cancellationToken) => SendAsync<CompleteSignInResponse>(HttpMethod.Post, Route + "CompleteSignIn", body, cancellationToken);
        public Task SignOutAsync() => SignOutAsync(CancellationToken.None);
        public Task SignOutAsync(CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "SignOut", null, null, cancellationToken);
        public Task SwitchToAdminAsync() => SwitchToAdminAsync(CancellationToken.None);
        public Task SwitchToAdminAsync(CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "SwitchToAdmin", null, null, cancellationToken);
        public Task AdminSignOutAsync() => AdminSignOutAsync(CancellationToken.None);
        public Task AdminSignOutAsync(CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "AdminSignOut", null, null, cancellationToken);
        public Task<AccessCodeResponse> GetAccessCodeAsync(string expiration) => GetAccessCodeAsync(expiration, CancellationToken.None);
        public Task<AccessCodeResponse> GetAccessCodeAsync(string expiration, CancellationToken cancellationToken) => SendAsync<AccessCodeResponse>(HttpMethod.Get, WithQuery(Route + "GetAccessCode", ("expiration", expiration)), null, cancellationToken);
    }

    public class ActivitiesClient : ServiceClientBase, IActivitiesClient
    {
        private const string Route = "api/v1.0/activities/";

        public ActivitiesClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        public Task<Activity> CreateActivityAsync(Activity body) => CreateActivityAsync(body, CancellationToken.None);
        public Task<Activity> CreateActivityAsync(Activity body, CancellationToken cancellationToken) => SendAsync<Activity>(HttpMethod.Post, Route + "CreateActivity", body, cancellationToken);
        public Task UpdateActivityAsync(Activity body) => UpdateActivityAsync(body, CancellationToken.None);
        public Task UpdateActivityAsync(Activity body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "UpdateActivity", body, null, cancellationToken);
        public Task DeleteActivityAsync(Guid? activityId) => DeleteActivityAsync(activityId, CancellationToken.None);
        public Task DeleteActivityAsync(Guid? activityId, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, WithQuery(Route + "DeleteActivity", ("activityId", activityId)), null, null, cancellationToken);
        public Task<RevisionedActivityArray> GetTeamActivitiesAsync(string includeInactiveSince) => GetTeamActivitiesAsync(includeInactiveSince, CancellationToken.None);
        public Task<RevisionedActivityArray> GetTeamActivitiesAsync(string includeInactiveSince, CancellationToken cancellationToken) => SendAsync<RevisionedActivityArray>(HttpMethod.Get, WithQuery(Route + "GetTeamActivities", ("includeInactiveSince", includeInactiveSince)), null, cancellationToken);
    }

    public class ClientDiagnosticsClient : ServiceClientBase, IClientDiagnosticsClient
    {
        private const string Route = "api/v1.0/clientDiagnostics/";

        public ClientDiagnosticsClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        public Task<ClientDiagnosticReportInfo> UploadReportAsync(string tag, FileParameter content) => UploadReportAsync(tag, content, CancellationToken.None);
        public Task<ClientDiagnosticReportInfo> UploadReportAsync(string tag, FileParameter content, CancellationToken cancellationToken) => SendAsync<ClientDiagnosticReportInfo>(HttpMethod.Post, WithQuery(Route + "UploadReport", ("tag", tag)), FormData(content), cancellationToken);
        public Task RequestReportAsync(string clientId, string extendedLogPeriod) => RequestReportAsync(clientId, extendedLogPeriod, CancellationToken.None);
        public Task RequestReportAsync(string clientId, string extendedLogPeriod, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, WithQuery(Route + "RequestReport", ("clientId", clientId), ("extendedLogPeriod", extendedLogPeriod)), null, null, cancellationToken);

        /// <summary>
        /// The file goes as the form field "content", the name of the interface's parameter.
        /// </summary>
        private static MultipartFormDataContent FormData(FileParameter file)
        {
            var part = new StreamContent(file.Data);
            part.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(file.ContentType ?? "application/octet-stream");
            return new MultipartFormDataContent { { part, "content", file.FileName ?? "content" } };
        }
    }

    public class ClientsClient : ServiceClientBase, IClientsClient
    {
        private const string Route = "api/v1.0/clients/";

        public ClientsClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        public Task UpdateRegistrationAsync(UpdateClientRegistrationMessage body) => UpdateRegistrationAsync(body, CancellationToken.None);
        public Task UpdateRegistrationAsync(UpdateClientRegistrationMessage body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "UpdateRegistration", body, null, cancellationToken);
        public Task AttachClientAsync(AttachClientRequest body) => AttachClientAsync(body, CancellationToken.None);
        public Task AttachClientAsync(AttachClientRequest body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "AttachClient", body, null, cancellationToken);
        public Task DetachClientAsync(DetachClientFromUserRequest body) => DetachClientAsync(body, CancellationToken.None);
        public Task DetachClientAsync(DetachClientFromUserRequest body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "DetachClient", body, null, cancellationToken);
        public Task DeleteClientAsync(DeleteClientRequest body) => DeleteClientAsync(body, CancellationToken.None);
        public Task DeleteClientAsync(DeleteClientRequest body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "DeleteClient", body, null, cancellationToken);
    }

    public class CommentsClient : ServiceClientBase, ICommentsClient
    {
        private const string Route = "api/v1.0/comments/";

        public CommentsClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        public Task<Comment> CreateCommentAsync(Comment body) => CreateCommentAsync(body, CancellationToken.None);
        public Task<Comment> CreateCommentAsync(Comment body, CancellationToken cancellationToken) => SendAsync<Comment>(HttpMethod.Post, Route + "CreateComment", body, cancellationToken);
        public Task UpdateCommentAsync(Comment body) => UpdateCommentAsync(body, CancellationToken.None);
        public Task UpdateCommentAsync(Comment body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "UpdateComment", body, null, cancellationToken);
        public Task DeleteCommentAsync(Guid? commentId) => DeleteCommentAsync(commentId, CancellationToken.None);
        public Task DeleteCommentAsync(Guid? commentId, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, WithQuery(Route + "DeleteComment", ("commentId", commentId)), null, null, cancellationToken);
        public Task<RevisionedCommentArray> GetTeamCommentsAsync() => GetTeamCommentsAsync(CancellationToken.None);
        public Task<RevisionedCommentArray> GetTeamCommentsAsync(CancellationToken cancellationToken) => SendAsync<RevisionedCommentArray>(HttpMethod.Get, Route + "GetTeamComments", null, cancellationToken);
    }

    public class DashboardsClient : ServiceClientBase, IDashboardsClient
    {
        private const string Route = "api/v1.0/dashboards/";

        public DashboardsClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        [Obsolete]
        public Task<VersionedDashboardInfoArray> GetSharedDashboardsAsync(string currentVersionTag) => GetSharedDashboardsAsync(currentVersionTag, CancellationToken.None);
        [Obsolete]
        public Task<VersionedDashboardInfoArray> GetSharedDashboardsAsync(string currentVersionTag, CancellationToken cancellationToken) => SendAsync<VersionedDashboardInfoArray>(HttpMethod.Get, WithQuery(Route + "GetSharedDashboards", ("currentVersionTag", currentVersionTag)), null, cancellationToken);
        public Task<RevisionedDashboardInfoArray> GetSharedDashboardInfosAsync() => GetSharedDashboardInfosAsync(CancellationToken.None);
        public Task<RevisionedDashboardInfoArray> GetSharedDashboardInfosAsync(CancellationToken cancellationToken) => SendAsync<RevisionedDashboardInfoArray>(HttpMethod.Get, Route + "GetSharedDashboardInfos", null, cancellationToken);
        public Task<DashboardSettings> GetDashboardSettingsAsync(Guid? id) => GetDashboardSettingsAsync(id, CancellationToken.None);
        public Task<DashboardSettings> GetDashboardSettingsAsync(Guid? id, CancellationToken cancellationToken) => SendAsync<DashboardSettings>(HttpMethod.Get, WithQuery(Route + "GetDashboardSettings", ("id", id)), null, cancellationToken);
        public Task<DashboardInfo> CreateSharedDashboardAsync(DashboardSettings body) => CreateSharedDashboardAsync(body, CancellationToken.None);
        public Task<DashboardInfo> CreateSharedDashboardAsync(DashboardSettings body, CancellationToken cancellationToken) => SendAsync<DashboardInfo>(HttpMethod.Post, Route + "CreateSharedDashboard", body, cancellationToken);
        public Task<DashboardInfo> UpdateDashboardAsync(DashboardSettings body) => UpdateDashboardAsync(body, CancellationToken.None);
        public Task<DashboardInfo> UpdateDashboardAsync(DashboardSettings body, CancellationToken cancellationToken) => SendAsync<DashboardInfo>(HttpMethod.Post, Route + "UpdateDashboard", body, cancellationToken);
        public Task DeleteDashboardAsync(Guid? id) => DeleteDashboardAsync(id, CancellationToken.None);
        public Task DeleteDashboardAsync(Guid? id, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, WithQuery(Route + "DeleteDashboard", ("id", id)), null, null, cancellationToken);
    }

    public class InvestigationsClient : ServiceClientBase, IInvestigationsClient
    {
        private const string Route = "api/v2.0/investigations/";

        public InvestigationsClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        public Task StartAsync(CreateInvestigationRequest body) => StartAsync(body, CancellationToken.None);
        public Task StartAsync(CreateInvestigationRequest body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "Start", body, null, cancellationToken);
        public Task ResumeAsync(ResumeInvestigationRequest body) => ResumeAsync(body, CancellationToken.None);
        public Task ResumeAsync(ResumeInvestigationRequest body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "Resume", body, null, cancellationToken);
        public Task SetCommentAsync(SetInvestigationCommentRequest body) => SetCommentAsync(body, CancellationToken.None);
        public Task SetCommentAsync(SetInvestigationCommentRequest body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "SetComment", body, null, cancellationToken);
        public Task StopAsync(DeleteInvestigationRequest body) => StopAsync(body, CancellationToken.None);
        public Task StopAsync(DeleteInvestigationRequest body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "Stop", body, null, cancellationToken);
    }

    public class NotificationSpaceClient : ServiceClientBase, INotificationSpaceClient
    {
        public NotificationSpaceClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        public Task SetEnabledTypesAsync(string uri, string types, string teamIds) => SetEnabledTypesAsync(uri, types, teamIds, CancellationToken.None);
        public Task SetEnabledTypesAsync(string uri, string types, string teamIds, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, WithQuery("api/v1.0/notificationSpace/SetEnabledTypes", ("uri", uri), ("types", types), ("teamIds", teamIds)), null, null, cancellationToken);
    }

    public class SpaceUpdatesClient : ServiceClientBase, ISpaceUpdatesClient
    {
        public SpaceUpdatesClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        public Task Get_space_updatesAsync(SpaceUpdatesRequest body) => Get_space_updatesAsync(body, CancellationToken.None);
        public Task Get_space_updatesAsync(SpaceUpdatesRequest body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, "api/v1.0/get_space_updates", body, null, cancellationToken);
    }

    public class TeamStateClient : ServiceClientBase, ITeamStateClient
    {
        private const string Route = "api/v2.0/teamState/";

        public TeamStateClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        public Task SetUserStateAsync(SetUserStateRequest body) => SetUserStateAsync(body, CancellationToken.None);
        public Task SetUserStateAsync(SetUserStateRequest body, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, Route + "SetUserState", body, null, cancellationToken);
        public Task<TeamState> GetTeamStateAsync(GetTeamStateRequest body) => GetTeamStateAsync(body, CancellationToken.None);
        public Task<TeamState> GetTeamStateAsync(GetTeamStateRequest body, CancellationToken cancellationToken) => SendAsync<TeamState>(HttpMethod.Post, Route + "GetTeamState", body, cancellationToken);
    }
}
