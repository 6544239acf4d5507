namespace Web.Models
{
    /// <summary>
    /// A connection form with a server address and a personal access token; the token is never sent
    /// back to the form.
    /// </summary>
    public class TokenConnectionSettingsModel : ConnectionSettingsModelBase
    {
        public string Url { get; set; }

        public string Token { get; set; }
    }
}
