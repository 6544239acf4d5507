/*
 * Plain data shapes for a session response carrying a user's id, name, username and web link.
 */
namespace Web.Services.TeamCity.Entities;

public class SessionResponse
{
    public UserDto User { get; set; }
}

public class UserDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Username { get; set; }
    public string WebLink { get; set; }
}
