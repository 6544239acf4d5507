namespace Web.Models.Account
{
    public class UpdateAccountViewModel
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
