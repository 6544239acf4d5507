namespace Jalrivan.Service.Clients
{
    using Jalrivan.Entities;
    using Jalrivan.Entities.ActionCenter.V1;
    using Jalrivan.Entities.Events.V1;
    using Jalrivan.Entities.Messages;
    using Jalrivan.Entities.Teams.State;
    using System = global::System;
    
    
    /// <summary>
    /// Typed client for the account endpoints: account details, sign-in, sign-out, admin switching
    /// and access codes. Every method has an overload that takes a cancellation token, and server
    /// errors surface as ServiceException.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.17.0.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public interface IAccountApi30Client : IServiceClient
    {
    
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<JalrivanUser> GetAccountAsync();
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<JalrivanUser> GetAccountAsync(System.Threading.CancellationToken cancellationToken);
        
        /// <returns>User was updated</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task UpdateAccountAsync(UpdateAccountRequest body);
        
        /// <returns>User was updated</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task UpdateAccountAsync(UpdateAccountRequest body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task StartSignInAsync(SignInRequest body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task StartSignInAsync(SignInRequest body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<CompleteSignInResponse> CompleteSignInAsync(CompleteSignInRequest body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<CompleteSignInResponse> CompleteSignInAsync(CompleteSignInRequest body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task SignOutAsync();
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task SignOutAsync(System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task SwitchToAdminAsync();
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task SwitchToAdminAsync(System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task AdminSignOutAsync();
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task AdminSignOutAsync(System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<AccessCodeResponse> GetAccessCodeAsync(string expiration);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<AccessCodeResponse> GetAccessCodeAsync(string expiration, System.Threading.CancellationToken cancellationToken);
    }
    
    /// <summary>
    /// Typed client for creating, updating, deleting and listing team activities. The list comes
    /// back with a revision, which makes it usable as a snapshot for a streamed repository.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.17.0.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public interface IActivitiesClient : IServiceClient
    {
    
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<Activity> CreateActivityAsync(Activity body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<Activity> CreateActivityAsync(Activity body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task UpdateActivityAsync(Activity body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task UpdateActivityAsync(Activity body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task DeleteActivityAsync(System.Guid? activityId);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task DeleteActivityAsync(System.Guid? activityId, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<RevisionedActivityArray> GetTeamActivitiesAsync(string includeInactiveSince);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<RevisionedActivityArray> GetTeamActivitiesAsync(string includeInactiveSince, System.Threading.CancellationToken cancellationToken);
    }
    
    /// <summary>
    /// Typed client that sends dashboard settings and gets them back from the server. It can be
    /// used to check that the settings serialise the same way in both directions.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.17.0.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public interface IApiTestClient : IServiceClient
    {
    
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<DashboardSettings> EchoDashboardSettingsAsync(DashboardSettings body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<DashboardSettings> EchoDashboardSettingsAsync(DashboardSettings body, System.Threading.CancellationToken cancellationToken);
    }
    
    /// <summary>
    /// Typed client for uploading diagnostic reports as files and for requesting a report from a
    /// given client. The upload methods document no success response, only the error exception.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.17.0.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public interface IClientDiagnosticsClient : IServiceClient
    {

        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<ClientDiagnosticReportInfo> UploadReportAsync(string tag, FileParameter content);

        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<ClientDiagnosticReportInfo> UploadReportAsync(string tag, FileParameter content, System.Threading.CancellationToken cancellationToken);

        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task RequestReportAsync(string clientId, string extendedLogPeriod);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task RequestReportAsync(string clientId, string extendedLogPeriod, System.Threading.CancellationToken cancellationToken);
    }
    
    /// <summary>
    /// Typed client for managing client registration and for attaching clients to or detaching them
    /// from a user.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.17.0.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public interface IClientsClient : IServiceClient
    {
    
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task UpdateRegistrationAsync(UpdateClientRegistrationMessage body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task UpdateRegistrationAsync(UpdateClientRegistrationMessage body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task AttachClientAsync(AttachClientRequest body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task AttachClientAsync(AttachClientRequest body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task DetachClientAsync(DetachClientFromUserRequest body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task DetachClientAsync(DetachClientFromUserRequest body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task DeleteClientAsync(DeleteClientRequest body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task DeleteClientAsync(DeleteClientRequest body, System.Threading.CancellationToken cancellationToken);
    }
    
    /// <summary>
    /// Typed client for comment create, update and delete calls. It also fetches the team's
    /// comments together with their revision.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.17.0.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public interface ICommentsClient : IServiceClient
    {
    
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<Comment> CreateCommentAsync(Comment body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<Comment> CreateCommentAsync(Comment body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task UpdateCommentAsync(Comment body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task UpdateCommentAsync(Comment body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task DeleteCommentAsync(System.Guid? commentId);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task DeleteCommentAsync(System.Guid? commentId, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<RevisionedCommentArray> GetTeamCommentsAsync();
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<RevisionedCommentArray> GetTeamCommentsAsync(System.Threading.CancellationToken cancellationToken);
    }
    
    /// <summary>
    /// Typed client for shared dashboards. GetSharedDashboardsAsync is marked obsolete in favour of
    /// the revisioned GetSharedDashboardInfosAsync.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.17.0.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public interface IDashboardsClient : IServiceClient
    {
    
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        [System.Obsolete]
        System.Threading.Tasks.Task<VersionedDashboardInfoArray> GetSharedDashboardsAsync(string currentVersionTag);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        [System.Obsolete]
        System.Threading.Tasks.Task<VersionedDashboardInfoArray> GetSharedDashboardsAsync(string currentVersionTag, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<RevisionedDashboardInfoArray> GetSharedDashboardInfosAsync();
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<RevisionedDashboardInfoArray> GetSharedDashboardInfosAsync(System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<DashboardSettings> GetDashboardSettingsAsync(System.Guid? id);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<DashboardSettings> GetDashboardSettingsAsync(System.Guid? id, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<DashboardInfo> CreateSharedDashboardAsync(DashboardSettings body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<DashboardInfo> CreateSharedDashboardAsync(DashboardSettings body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<DashboardInfo> UpdateDashboardAsync(DashboardSettings body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<DashboardInfo> UpdateDashboardAsync(DashboardSettings body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task DeleteDashboardAsync(System.Guid? id);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task DeleteDashboardAsync(System.Guid? id, System.Threading.CancellationToken cancellationToken);
    }
    
    /// <summary>
    /// Typed client that starts, resumes, comments on and stops investigations, each through a
    /// dedicated request body.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.17.0.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public interface IInvestigationsClient : IServiceClient
    {

        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task StartAsync(CreateInvestigationRequest body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task StartAsync(CreateInvestigationRequest body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task ResumeAsync(ResumeInvestigationRequest body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task ResumeAsync(ResumeInvestigationRequest body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task SetCommentAsync(SetInvestigationCommentRequest body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task SetCommentAsync(SetInvestigationCommentRequest body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task StopAsync(DeleteInvestigationRequest body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task StopAsync(DeleteInvestigationRequest body, System.Threading.CancellationToken cancellationToken);
    }
    
    /// <summary>
    /// Typed client that sets which notification types are enabled. The uri, types and teamIds
    /// arguments are all passed as strings.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.17.0.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public interface INotificationSpaceClient : IServiceClient
    {
    
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task SetEnabledTypesAsync(string uri, string types, string teamIds);

        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task SetEnabledTypesAsync(string uri, string types, string teamIds, System.Threading.CancellationToken cancellationToken);
    }
    
    /// <summary>
    /// Typed client for the space updates endpoint. It returns no content.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.17.0.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public interface ISpaceUpdatesClient : IServiceClient
    {
    
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task Get_space_updatesAsync(SpaceUpdatesRequest body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task Get_space_updatesAsync(SpaceUpdatesRequest body, System.Threading.CancellationToken cancellationToken);
    }
    
    /// <summary>
    /// Typed client that sets a user's state and reads the team state.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("NSwag", "13.17.0.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public interface ITeamStateClient : IServiceClient
    {
    
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task SetUserStateAsync(SetUserStateRequest body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task SetUserStateAsync(SetUserStateRequest body, System.Threading.CancellationToken cancellationToken);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<TeamState> GetTeamStateAsync(GetTeamStateRequest body);
        
        /// <returns>OK</returns>
        /// <exception cref="Jalrivan.Entities.ServerApi.ServiceException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<TeamState> GetTeamStateAsync(GetTeamStateRequest body, System.Threading.CancellationToken cancellationToken);
    }
}
