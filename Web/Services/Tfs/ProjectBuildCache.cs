/*
 * Pairs a build-definition ID string with Tfs2015 build DTOs keyed by long ID, initially empty.
 */
using System.Collections.Generic;
using Web.Services.Tfs.Entities.Tfs2015;


namespace Web.Services.Tfs
{
    public class ProjectBuildCache
    {
        public string BuildDefinitionIds { get; set; }
        public Dictionary<long, Tfs2015BuildDto> BuildDtos { get; set; } = new Dictionary<long, Tfs2015BuildDto>();
    }
}
