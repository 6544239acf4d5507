/*
 * Closes generic VersionedContent over DashboardInfo arrays and adds no members.
 */
using Jalrivan.Entities.Common.V1;

namespace Jalrivan.Entities.ActionCenter.V1;

public class VersionedDashboardInfoArray: VersionedContent<DashboardInfo[]>
{
}
