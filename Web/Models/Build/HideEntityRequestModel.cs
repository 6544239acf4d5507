namespace Web.Models.Build
{
    public class HideEntityRequestModel
    {
        public string EntityUri { get; set; }
    }
}
