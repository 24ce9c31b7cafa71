namespace DBServiceClient.DBClient
{
    /// <summary>
    /// The server's address, read from ServerConfiguration.xml.
    /// </summary>
    public class ServerConfiguration
    {
        public string WebIP4Server { get; set; }

        public int WebPort { get; set; }
    }
}
