namespace Web.Models.Vsts
{
    public class VstsConnectionSettingsModel : ConnectionSettingsModelBase
    {
        /// <summary>
        /// The account part of dev.azure.com/[account] or [account].visualstudio.com.
        /// </summary>
        public string AccountName { get; set; }
    }
}
