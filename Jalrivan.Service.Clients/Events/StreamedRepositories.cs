using System;
using System.Globalization;
using System.Threading.Tasks;
using Jalrivan.Entities.ActionCenter.V1;
using Jalrivan.Entities.Common.V1;

namespace Jalrivan.Service.Clients.Events
{
    public class DashboardInfoStreamedRepository : StreamedRepository<DashboardInfo, Guid>
    {
        private readonly IDashboardsClient client;

        public DashboardInfoStreamedRepository(IClientHubConnection hub, IDashboardsClient client) : base(hub)
        {
            this.client = client;
        }

        protected override async Task<IRevisioned<DashboardInfo[]>> GetSnapshot() => await client.GetSharedDashboardInfosAsync();

        protected override Guid GetKey(DashboardInfo entity) => entity.Id;
    }

    public class ActivityStreamedRepository : StreamedRepository<Activity, Guid>
    {
        private readonly IActivitiesClient client;

        public ActivityStreamedRepository(IClientHubConnection hub, IActivitiesClient client) : base(hub)
        {
            this.client = client;
        }

        /// <summary>
        /// Asks for the activities stopped within the last day as well (UTC, ISO 8601), so a
        /// recently stopped activity can still be shown and resumed; activities are started with a
        /// one-day expiry.
        /// </summary>
        protected override async Task<IRevisioned<Activity[]>> GetSnapshot() => await client.GetTeamActivitiesAsync(DateTime.UtcNow.AddDays(-1).ToString("o", CultureInfo.InvariantCulture));

        protected override Guid GetKey(Activity entity) => entity.Id;
    }

    public class CommentsStreamedRepository : StreamedRepository<Comment, Guid>
    {
        private readonly ICommentsClient client;

        public CommentsStreamedRepository(IClientHubConnection hub, ICommentsClient client) : base(hub)
        {
            this.client = client;
        }

        protected override async Task<IRevisioned<Comment[]>> GetSnapshot() => await client.GetTeamCommentsAsync();

        protected override Guid GetKey(Comment entity) => entity.Id;
    }
}
