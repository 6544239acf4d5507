namespace Web.Models.Account
{
    /// <summary>
    /// EmailsToInvite is one text of addresses, split by EmailUtils.SplitEmails.
    /// </summary>
    public class CreateTeamModel
    {
        public string Name { get; set; }
        public string AutoApprovedDomain { get; set; }
        public string EmailsToInvite { get; set; }
    }
}
