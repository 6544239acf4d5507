/*
 * Marks the build definition section under a space in the URI hierarchy. Its own segment comes
 * from the section type rather than from an id. Individual build definitions hang below it.
 */
using System;

namespace Jalrivan.Entities.Uri.V1
{
    public class BuildDefinitionSectionUri : EntityUri
    {
        /// <summary>
        /// The segment comes from GetSection for the section type, so no id is needed here.
        /// </summary>
        public BuildDefinitionSectionUri(SpaceUri parent) : base(parent, GetSection(UriSegmentType.BuildDefinitionSection))
        { }

        public BuildDefinitionUri AddBuildDefinition(string id)
        {
            return new BuildDefinitionUri(this, id);
        }

        public SpaceUri Space
        {
            get
            {
                return GetParent<SpaceUri>();
            }
        }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.BuildDefinitionSection; }
        }
    }
}
