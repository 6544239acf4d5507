namespace Web.Models
{
    /// <summary>
    /// A connection form with a server address and a user name and password. The password is never
    /// sent back to the form; HasPassword tells whether one is stored.
    /// </summary>
    public class PasswordConnectionSettingsModel<TModel> : ConnectionSettingsModelBase
        where TModel : PasswordConnectionSettingsModel<TModel>
    {
        public string Url { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool HasPassword { get; set; }

        public TModel Clone()
        {
            return (TModel)MemberwiseClone();
        }
    }
}
