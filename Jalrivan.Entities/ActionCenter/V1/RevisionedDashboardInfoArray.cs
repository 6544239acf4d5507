/*
 * Binds IRevisioned to DashboardInfo arrays, pairing the array with a long revision.
 */
using Jalrivan.Entities.Common.V1;
using Newtonsoft.Json;

namespace Jalrivan.Entities.ActionCenter.V1;

public class RevisionedDashboardInfoArray : IRevisioned<DashboardInfo[]>
{
    public DashboardInfo[] Content { get; set; }
    public long Revision { get; set; }
}
