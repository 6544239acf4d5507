namespace Web.Models.Home
{
    public class FeatureHighlightsModel
    {
        public bool ShowTfsWorkItemTip { get; set; }
    }
}
