/*
 * Root of the V1 URI hierarchy: it has an id but no parent, and servers are created under it.
 */
namespace Jalrivan.Entities.Uri.V1
{
    public class ServerTypeUri : EntityUri
    {
        public ServerTypeUri(string id) : base(id)
        { }

        public ServerUri AddServer(string id)
        {
            return new ServerUri(this, id);
        }

        public override UriSegmentType Type
        {
            get { return UriSegmentType.ServerType; }
        }
    }
}
