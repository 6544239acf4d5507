/*
 * Holds the current user, that user's GUID and the server instance id of a connection.
 */
using System;
using Jalrivan.Entities;
using Jalrivan.Entities.Connector.V1;

namespace Web.Services.Tfs
{
    public class ConnectionInfo
    {
        public User CurrentUser { get; set; }
        public Guid CurrentUserUuid { get; set; }
        public string ServerInstanceId { get; set; }
    }
}
