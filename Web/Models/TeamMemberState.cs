using Jalrivan.Entities.Teams.State;

namespace Web.Models
{
    public class TeamMemberState : EntityState
    {
        public TeamMemberState(string id, ClientState primaryClient) : base(id)
        {
            PrimaryClient = primaryClient;
        }

        public ClientState PrimaryClient { get; }
    }

    public class TeamMemberMetadata : EntityMetadata
    {
        public TeamMemberMetadata(string id, string name, string webUrl, string email)
            : base(id, name, webUrl)
        {
            Email = email;
        }

        public string Email { get; }
    }
}
