/*
 * Top-level response envelope, with the requested fields in Data and any failures listed in
 * Errors.
 */
using System.Collections.Generic;
namespace Web.Services.Gitlab.Entities
{
    public class GitlabQueryResponse
    {
        public GitlabRoot Data { get; set; }
        
        public List<GitlabError> Errors { get; set; }
    }
}
