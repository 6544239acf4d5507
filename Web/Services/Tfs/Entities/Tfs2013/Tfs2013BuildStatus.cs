/*
 * Bit flags for TFS 2013 build status, one bit each; None is zero and All combines all six bits,
 * giving 0x3F.
 */
namespace Web.Services.Tfs.Entities.Tfs2013
{
    public enum Tfs2013BuildStatus
    {
        None                = 0x00,
        InProgress          = 0x01,
        Succeeded           = 0x02,
        PartiallySucceeded  = 0x04,
        Failed              = 0x08,
        Stopped             = 0x10,
        NotStarted          = 0x20,
        All                 = InProgress | Succeeded | PartiallySucceeded | Failed | Stopped | NotStarted
    }
}
