/*
 * Generic page of results, holding the items in Nodes and the paging state in PageInfo.
 */
using System.Collections.Generic;

namespace Web.Services.Gitlab.Entities
{
    public class GitlabCollection<T>
    {
         public List<T> Nodes { get; set; }

         public GitlabPageInfo PageInfo { get; set; }
    }
}
