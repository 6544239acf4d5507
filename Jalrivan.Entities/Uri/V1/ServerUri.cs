/*
 * Marks a server below a server type, identified by id. Spaces are created beneath it, and
 * ServerType walks back up to the parent.
 */
namespace Jalrivan.Entities.Uri.V1
{
    public class ServerUri : EntityUri
    {
        public ServerUri(ServerTypeUri parent, string id) : base(parent, id)
        { }

        public SpaceUri AddSpace(string id)
        {
            return new SpaceUri(this, id);
        }

        public ServerTypeUri ServerType
        {
            get
            {
                return GetParent<ServerTypeUri>();
            }
        }
        
        public override UriSegmentType Type
        {
            get { return UriSegmentType.Server; }
        }
    }
}
