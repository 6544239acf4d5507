namespace Web.Models.AppVeyor
{
    public class AppVeyorConnectionSettingsModel
    {
        public string ApiToken { get; set; }
    }
}
