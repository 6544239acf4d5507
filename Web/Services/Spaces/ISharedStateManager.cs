using System;
using System.Threading.Tasks;
using Jalrivan.Common;
using Jalrivan.Entities.Uri.V1;
using Web.Models;
using Web.Services.ActionCenter;

namespace Web.Services.Spaces
{
    /// <summary>
    /// Investigations and user state shared with the team through the cloud service's spaces.
    /// </summary>
    public interface ISharedStateManager : IService
    {
        event EventHandler SpaceChanged;
        event EventHandler UserStatesChanged;

        Task<Guid> AddInvestigation(SpaceUri spaceUri, Investigation investigation);
        Task ResumeInvestigation(SpaceUri spaceUri, Guid investigationId);
        Task SetInvestigationComment(SpaceUri spaceUri, Guid investigationId, string comment);
        Task StopInvestigation(SpaceUri spaceUri, Guid investigationId);
        SharedSpaceState GetSpaceState(SpaceUri spaceUri);
        void SetTrackedSpacesForServer(ServerUri serverUri, SpaceUri[] spaceUris);
        SharedUserState GetMyUserState();
        Task SetMyUserState(SharedUserState state);
    }
}
