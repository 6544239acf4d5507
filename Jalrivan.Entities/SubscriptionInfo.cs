namespace Jalrivan.Entities
{
    /// <summary>
    /// The subscription of a client as the service reports it; compared by value.
    /// </summary>
    public record SubscriptionInfo
    {
        public bool HasActiveSubscription { get; set; }
        public bool TrialLockOut { get; set; }
        public string StatusDescription { get; set; }
        public FeatureLevel FeatureLevel { get; set; }
    }
}
