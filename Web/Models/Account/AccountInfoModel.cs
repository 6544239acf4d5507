namespace Web.Models.Account
{
    public class AccountInfoModel
    {
        public bool IsSignedIn { get; set; }
        public string UserEmail { get; set; }
        public string TeamName { get; set; }
    }
}
