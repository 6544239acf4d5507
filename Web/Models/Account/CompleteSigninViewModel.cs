namespace Web.Models.Account
{
    public class CompleteSigninViewModel
    {
        public string VerificationCode { get; set; }
    }
}
