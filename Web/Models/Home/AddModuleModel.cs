namespace Web.Models.Home
{
    public class AddModuleModel
    {
        public bool CanGoBackToDashboard { get; set; }
        public string AfterUpdateAction { get; set; }
    }
}
