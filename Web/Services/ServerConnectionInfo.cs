namespace Web.Services
{
    /// <summary>
    /// What a module tells of its connection: the server's type and version, how it signs in, and
    /// as whom.
    /// </summary>
    public class ServerConnectionInfo
    {
        public string ServerType { get; set; }
        public string ServerVersion { get; set; }
        public string AuthenticationType { get; set; }
        public string Url { get; set; }
        public string Plan { get; set; }
        public string UserName { get; set; }
    }
}
