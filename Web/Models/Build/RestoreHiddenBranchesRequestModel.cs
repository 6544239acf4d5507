namespace Web.Models.Build
{
    public class RestoreHiddenBranchesRequestModel
    {
        public string BuildUri { get; set; }
    }
}
