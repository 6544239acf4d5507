using System;

namespace Jalrivan.Service.Clients.Events
{
    public class RevisionEventArgs : EventArgs
    {
        public RevisionEventArgs(long revision)
        {
            Revision = revision;
        }

        public long Revision { get; }
    }
}
