/*
 * Holds the dashboards, subscription info and notification flag for the top-level dashboard list.
 * It derives feature limits from the subscription's edition and an overall status aggregated
 * across all dashboards.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Jalrivan.Entities;
using Web.Services;

namespace Web.ViewModels.V3
{
    public class DashboardCollectionViewModel
    {
        public DashboardCollectionViewModel(
            IEnumerable<DashboardViewModel> dashboards, SubscriptionInfo subscriptionInfo,
            MonitorableEntitiesCounts monitoredEntityCount, bool shouldConfigureAcceleratedNotifications)
        {
            SubscriptionInfo = subscriptionInfo;
            ShouldConfigureAcceleratedNotifications = shouldConfigureAcceleratedNotifications;
            Dashboards = dashboards.ToImmutableList();

            MonitorableEntitiesCounts limits;
            // Only a Community feature level selects the community limits; any other level, and a
            // null subscription, fall back to the pro limits.
            if (subscriptionInfo is { FeatureLevel: FeatureLevel.Community})
            {
                limits = MonitorableEntitiesCounts.GetCommunityEditionLimits();
            }
            else
            {
                limits = MonitorableEntitiesCounts.GetProEditionLimits();
            }

            // Without an entity count, FeatureLimits stays null.
            if (monitoredEntityCount != null)
            {
                FeatureLimits =
                    new FeatureLimitsViewModel(limits, monitoredEntityCount);
            }

            // Aggregates over the stored immutable list, combining each dashboard's severity with
            // its attention flag.
            CollectionStatus = DashboardStatusAggregator.Aggregate(Dashboards, dashboard => dashboard.Severity,
                dashboard => dashboard.NeedsAttention);
        }
        
        public bool ShouldConfigureAcceleratedNotifications { get; set; }
        public DashboardCollectionStatus CollectionStatus { get; }
        public SubscriptionInfo SubscriptionInfo { get; }
        public FeatureLimitsViewModel FeatureLimits { get; }
        public ImmutableList<DashboardViewModel> Dashboards { get; }
    }
}
