namespace Web.Models.Account
{
    public class StartSigninViewModel
    {
        public string Email { get; set; }
        public bool UseEnterpriseServer { get; set; }
        public string EnterpriseServerUrl { get; set; }
    }
}
