/*
 * Deserialized session reply that holds the current user and that user's accounts.
 */
namespace Web.Services.Appveyor.Entities
{
    public class AppVeyorSession
    {
        public AppVeyorUserDto User { get; set; }
        public AppVeyorAccount[] Accounts { get; set; }
    }
}
