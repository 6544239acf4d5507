namespace Web.Models.Home
{
    public class IndexModel
    {
        public bool HotReload { get; set; }
    }
}
