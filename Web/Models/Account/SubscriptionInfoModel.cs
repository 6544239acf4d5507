namespace Web.Models.Account
{
    public class SubscriptionInfoModel
    {
        public string SubscriptionMessage { get; set; }
    }
}
