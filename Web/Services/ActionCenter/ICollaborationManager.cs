/*
 * Lets the team collaborate on entities addressed by EntityUri: activities that take an optional
 * expiry, and comments that may name an activity, both later addressed by Guid ids. It also
 * exposes the team state and the spaces tracked per server, and raises events when spaces or
 * entity extensions change.
 */
using System;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Uri.V1;

namespace Web.Services.ActionCenter
{
    public interface ICollaborationManager : IService
    {
        event EventHandler SpaceChanged;
        event EventHandler EntityExtensionsChanged;

        Task<Activity> StartActivity(EntityUri targetUri, ActivityType activityType, TimeSpan? expireAfter);
        Task StopActivity(EntityUri targetUri, Guid activityId);
        Task ResumeActivity(EntityUri targetUri, Guid activityId, TimeSpan? expireAfter);

        Task<Comment> CreateComment(EntityUri targetUri, string message, Guid? activityId);
        Task DeleteComment(EntityUri targetUri, Guid commentId);
        Task UpdateComment(EntityUri targetUri, Guid commentId, string message);

        Task<TeamState> GetTeamState();

        void SetTrackedSpacesForServer(ServerUri serverUri, SpaceUri[] spaceUris);
        SpaceUri[] GetTrackedSpaceUris();
    }
}
