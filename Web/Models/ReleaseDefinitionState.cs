/*
 * State of one release definition, kept under its id, holding its releases as an immutable list
 * fixed at construction.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Web.Models
{
    public class ReleaseDefinitionState : EntityState
    {
        public ReleaseDefinitionState(string id, IEnumerable<ReleaseState> releases) : base(id)
        {
            Releases = releases.ToImmutableList();
        }

        public ImmutableList<ReleaseState> Releases { get; }
    }
}
