namespace Web.Models.Vsts
{
    public class CompletedVstsAuthenticationModel
    {
        public string UserName { get; set; }
    }
}
