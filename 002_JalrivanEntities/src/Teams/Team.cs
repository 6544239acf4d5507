using System;

namespace Jalrivan.Entities.Teams;

public class Team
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
