/*
 * User record from the session reply; UserId and FullName make up the adapter's User.
 */
namespace Web.Services.Appveyor.Entities
{
    public class AppVeyorUserDto
    {
        public int UserId { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
    }
}
