/*
 * One batch of history values with its continuation token and a flag marking the final batch.
 */
using System.Collections.Generic;

namespace Web.Services.Tfs.Entities.Tfs2015
{
    public class WorkItemHistoryResponse
    {
        public bool IsLastBatch { get; set; }
        public string ContinuationToken { get; set; }
        public List<Web.Common.EmptyDto> Values { get; set; }
    }
}
