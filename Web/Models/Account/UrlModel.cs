namespace Web.Models.Account
{
    public class UrlModel
    {
        public string Url { get; set; }
    }
}
