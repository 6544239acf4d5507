/*
 * Request renaming a team by Guid, with an optional auto-approved domain string.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Teams;

public class UpdateTeamRequest
{
    [Required]
    public Guid TeamId { get; set; }

    [Required]
    public string TeamName { get; set; }

    public string AutoApprovedDomain { get; set; }
}
