/*
 * Holds the current subscription info in memory and mirrors it into persisted
 * SubscriptionSettings. Start loads the cached value without raising any event. SetSubscription
 * replaces the value and, only when it differs, saves the settings and raises
 * SubscriptionInfoChanged.
 */
using System;
using Jalrivan.Common;
using Jalrivan.Entities;
using NLog;

namespace Web.Services
{
    public class SubscriptionManager : ISubscriptionManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IConfigurationManager configurationManager;

        public SubscriptionManager(IConfigurationManager configurationManager)
        {
            this.configurationManager = configurationManager;
        }

        public event EventHandler SubscriptionInfoChanged;

        /// <summary>
        /// volatile, so a reader on another thread sees the latest assigned reference without a
        /// lock.
        /// </summary>
        private volatile SubscriptionInfo subscriptionInfo;

        public SubscriptionInfo SubscriptionInfo
        {
            get => subscriptionInfo;
            private set => subscriptionInfo = value;
        }

        public void SetSubscription(SubscriptionInfo subscription)
        {
            var oldValue = SubscriptionInfo;
            SubscriptionInfo = subscription;

            // object.Equals treats two nulls as equal and otherwise uses the value's Equals, so
            // setting an equal subscription twice saves and notifies only once.
            if (!Equals(oldValue, subscription))
            {
                Log.Debug("New subscription info: {0}", subscription);
                var settings = configurationManager.GetOrCreateSettings<SubscriptionSettings>(SubscriptionSettings.Key);
                settings.SubscriptionInfo = subscription;
                configurationManager.SaveSettings(SubscriptionSettings.Key, settings);

                SubscriptionInfoChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Start()
        {
            var settings = configurationManager.GetOrCreateSettings<SubscriptionSettings>(SubscriptionSettings.Key);
            // Assigned to the field directly, so loading the cache neither saves settings nor
            // fires the change event.
            subscriptionInfo = settings.SubscriptionInfo;
            if (subscriptionInfo is not null)
            {
                Log.Debug("Loaded cached subscription info.");
            }
        }

        public void Stop()
        {
        }
    }
}
