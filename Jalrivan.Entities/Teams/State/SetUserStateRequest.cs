/*
 * Request setting a user's client state within a team identified by Guid.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalrivan.Entities.Teams.State;

public class SetUserStateRequest
{
    [Required]
    public Guid TeamId { get; set; }

    [Required]
    public ClientState ClientState { get; set; }
}
