/*
 * Account entry from the session reply; the first account's PlanId becomes the reported plan.
 */
namespace Web.Services.Appveyor.Entities
{
    public class AppVeyorAccount
    {
        public long AccountId { get; set; }
        public string PlanId { get; set; }
    }
}
