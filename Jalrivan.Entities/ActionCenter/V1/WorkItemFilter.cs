/*
 * Declares a class with no members, so instances carry no data.
 */
using Newtonsoft.Json;

namespace Jalrivan.Entities.ActionCenter.V1;

public class WorkItemFilter
{
}
