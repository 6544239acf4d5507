using System;
using System.Collections.Generic;

namespace Jalrivan.Entities.Teams.State;

/// <summary>
/// The state of a team's users at a revision; a request at the current revision gets null.
/// </summary>
public class TeamState
{
    public long Revision { get; set; }
    public Dictionary<Guid, TeamUserState> Users { get; set; } = new();
}

public class TeamUserState
{
    public ClientState PrimaryClient { get; set; }
}

public class GetTeamStateRequest
{
    public Guid TeamId { get; set; }
    public long Revision { get; set; }
}
