/*
 * Marks one build definition, identified by id inside a build definition section. It creates
 * branch URIs below it and can return its parent section.
 */
using System;

namespace Jalrivan.Entities.Uri.V1
{
    public class BuildDefinitionUri : EntityUri
    {
        public BuildDefinitionUri(BuildDefinitionSectionUri parent, string id) : base(parent, id)
        { }

        /// <summary>
        /// The branch id is stored under this definition, so the branch URI carries the full chain
        /// up to the server type.
        /// </summary>
        public BuildBranchUri AddBranch(string id)
        {
            return new BuildBranchUri(this, id);
        }

        public BuildDefinitionSectionUri Section
        {
            get
            {
                return GetParent<BuildDefinitionSectionUri>();
            }
        }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.BuildDefinition; }
        }
    }
}
