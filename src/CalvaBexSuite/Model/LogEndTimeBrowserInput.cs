/*
 * Groups the token, owner, user, connection, browser and session identifiers that
 * CommunicationManager serializes as JSON for the updateEndTimeBrowser endpoint.
 */
namespace CalvaBexSuite.Model
{
    public class LogEndTimeBrowserInput
    {
        public string Token { get; set; }
        public string TokenOwner { get; set; }
        public string Username { get; set; }
        public string ConnectionId { get; set; }
        public string BrowserId { get; set; }
        public string SessionId { get; set; }
    }
}
