/*
 * Holds one build definition's state as an immutable list of branch states, checked against null
 * and keyed by a non-empty id.
 */
using System.Collections.Immutable;
using Jalrivan.Common;

namespace Web.Models;

public class BuildDefinitionState : EntityState
{
    /// <summary>
    /// Wraps the single branch in a one-element array and defers to the list constructor.
    /// </summary>
    public BuildDefinitionState(string id, BuildBranchState branch)
        : this(id, new BuildBranchState[1]
        {
            branch
        })
    {
    }

    public BuildDefinitionState(string id, IEnumerable<BuildBranchState> branches)
        : base(id)
    {
        if (branches == null)
        {
            throw new ArgumentNullException(nameof(branches));
        }

        this.Branches = ImmutableList.ToImmutableList<BuildBranchState>(branches);
    }

    public ImmutableList<BuildBranchState> Branches { get; }
}
