using System;
using Jalrivan.Entities.Events.V1;

namespace Jalrivan.Entities.Teams;

/// <summary>
/// Also the content of the team event the hub sends when the team's members change.
/// </summary>
public class Team : IEventContent
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public TeamMember[] Members { get; set; }
}

public class TeamMember
{
    public JalrivanUser? User { get; set; }
    public string Email { get; set; }
    public TeamRole? Role { get; set; }
}

/// <summary>
/// A team the signed-in user may join, or ask to join where membership needs approval.
/// </summary>
public class TeamSuggestion
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public bool RequiresApproval { get; set; }
}
