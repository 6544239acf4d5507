namespace Web.Models.Vsts
{
    /// <summary>
    /// The ResolvedUser fields come from the profile of the signed-in account, when it could be read.
    /// </summary>
    public class FailedVstsAuthenticationModel
    {
        public string ErrorMessage { get; set; }

        public string Url { get; set; }

        public string ResolvedUserName { get; set; }

        public string ResolvedUserId { get; set; }

        public string ResolvedUserEmail { get; set; }
    }
}
