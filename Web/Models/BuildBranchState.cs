/*
 * Holds one branch of a build definition as an immutable snapshot of its builds, keyed by the
 * branch id that EntityState validates.
 */
using System.Collections.Immutable;
using Jalrivan.Common;

namespace Web.Models;

public class BuildBranchState : EntityState
{
    /// <summary>
    /// These reserved ids mark entries that are not a real branch, and EntityRuleFilter skips its
    /// branch regex for them.
    /// </summary>
    public const string AllBranchesId = "~all";
    public const string DefaultBranchId = "~default";
    public const string UnknownBranchId = "~unknown-branch";
    
    public BuildBranchState(string id, params BuildState[] builds)
        : this(id, (IEnumerable<BuildState>)builds)
    {
    }

    public BuildBranchState(string id, IEnumerable<BuildState> builds)
        : base(id)
    {
        if (builds == null)
        {
            throw new ArgumentNullException(nameof(builds));
        }

        // Null is rejected above because ToImmutableList would throw on a null source anyway.
        this.Builds = ImmutableList.ToImmutableList<BuildState>(builds);
    }

    public ImmutableList<BuildState> Builds { get; }
}
