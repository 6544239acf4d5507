/*
 * Holds the current subscription info, replaced through SetSubscription, with a change event.
 */
using System;
using Jalrivan.Common;
using Jalrivan.Entities;

namespace Web.Services
{
    public interface ISubscriptionManager: IService
    {
        SubscriptionInfo SubscriptionInfo { get; }

        void SetSubscription(SubscriptionInfo subscription);

        event EventHandler SubscriptionInfoChanged;
    }
}
