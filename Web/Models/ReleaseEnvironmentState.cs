/*
 * State of one release environment: its name, its status and the users whose approval it awaits.
 * The constructor argument for those users is kept as an immutable list.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Jalrivan.Entities;

namespace Web.Models
{
    public class ReleaseEnvironmentState : EntityState
    {
        public ReleaseEnvironmentState(string id, string name, ReleaseStatus status, IEnumerable<User> waitingForApprovalFromUsers) : base(id)
        {
            Name = name;
            Status = status;
            PendingApprovals = waitingForApprovalFromUsers.ToImmutableList();
        }

        public string Name { get; }
        public ReleaseStatus Status { get; }
        public ImmutableList<User> PendingApprovals { get; }
    }
}
