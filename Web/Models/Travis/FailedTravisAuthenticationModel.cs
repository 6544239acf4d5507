namespace Web.Models.Travis
{
    public class FailedTravisAuthenticationModel
    {
        public string ErrorMessage { get; set; }
    }
}
