namespace Web.Services.Appveyor.Entities
{
    public class AppVeyorProject
    {
        /// <summary>
        /// Projects are grouped into spaces by account.
        /// </summary>
        public string AccountName { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Used as the build definition id and in the project's URLs.
        /// </summary>
        public string Slug { get; set; }
    }
}
