namespace Web.Models.Account
{
    public class InviteTeamMembersModel
    {
        public string Emails { get; set; }
    }
}
