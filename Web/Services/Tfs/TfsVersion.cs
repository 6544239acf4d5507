/*
 * Distinguishes TFS 2013, TFS 2015 and Vsts servers; Tfs2013 is zero.
 */
namespace Web.Services.Tfs
{
    public enum TfsVersion
    {
        Tfs2013,
        Tfs2015,
        Vsts
    }
}
