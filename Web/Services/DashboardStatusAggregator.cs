/*
 * Reduces a collection to one dashboard status, using caller-supplied selectors for each item's
 * severity and for whether it needs attention. The highest severity among items needing attention
 * takes precedence over the overall highest, so a more severe item that needs no attention does
 * not hide one that does.
 */
using System;
using System.Collections.Generic;
using Jalrivan.Entities;

namespace Web.Services
{
    public static class DashboardStatusAggregator
    {
        public static DashboardCollectionStatus Aggregate<T>(
            IEnumerable<T> items,
            Func<T, Severity> getSeverity,
            Func<T, bool> getNeedsAttention)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            if (getSeverity == null)
            {
                throw new ArgumentNullException(nameof(getSeverity));
            }

            if (getNeedsAttention == null)
            {
                throw new ArgumentNullException(nameof(getNeedsAttention));
            }

            // Both maxima start at Ok, so an empty collection, or one where no severity exceeds
            // Ok, returns (Ok, false).
            var highestSeverity = Severity.Ok;
            var highestNeedsAttentionSeverity = Severity.Ok;

            foreach (var item in items)
            {
                var severity = getSeverity(item);
                if (severity > highestSeverity)
                {
                    highestSeverity = severity;
                }

                if (getNeedsAttention(item) && severity > highestNeedsAttentionSeverity)
                {
                    highestNeedsAttentionSeverity = severity;
                }
            }

            // For example, an item needing attention at a level above Ok plus a higher-level item
            // not needing it gives the first item's level with true. Items needing attention at Ok
            // do not count here.
            if (highestNeedsAttentionSeverity > Severity.Ok)
            {
                return new DashboardCollectionStatus(highestNeedsAttentionSeverity, true);
            }

            return new DashboardCollectionStatus(highestSeverity, false);
        }
    }
}
