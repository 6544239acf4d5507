/*
 * TFS 2015 build results as sequential codes from None 0 to Canceled 4.
 */
namespace Web.Services.Tfs.Entities.Tfs2015
{
    public enum Tfs2015BuildResultCode
    {
        None = 0,
        Succeeded = 1,
        PartiallySucceeded = 2,
        Failed = 3,
        Canceled = 4
    }
}
