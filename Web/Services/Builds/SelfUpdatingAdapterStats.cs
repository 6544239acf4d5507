/*
 * Holds execution statistics for polling and for metadata loading as two settable properties.
 */
using Jalrivan.Common;

namespace Web.Services.Builds
{
	public class SelfUpdatingAdapterStats
	{
		public ExecutionStatistics Polling { get; set; }
		public ExecutionStatistics Metadata { get; set; }
	}
}
