/*
 * Groups the session log id, connection type and user name that are posted to the
 * updateConnectionType endpoint.
 */
namespace CalvaBexSuite.Model
{
    public class LogConnectionTypeInput
    {
        public string SessionLogId { get; set; }
        public string ConnectionType { get; set; }
        public string Username { get; set; }
    }
}
