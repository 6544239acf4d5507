/*
 * Bit flags for TFS 2015 build status; All combines five flags, 1+2+4+8+32, giving 0x2F.
 */
namespace Web.Services.Tfs.Entities.Tfs2015
{
    public enum Tfs2015BuildStatusCode
    {
        None          = 0x00,
        InProgress    = 0x01,
        Completed     = 0x02,
        Cancelling    = 0x04,
        Postponed     = 0x08,
        NotStarted    = 0x20,
        All           = InProgress | Completed | Cancelling | Postponed | NotStarted
    }
}
