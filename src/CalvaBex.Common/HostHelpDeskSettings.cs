/*
 * Carries a single help-desk connection id string.
 */
namespace CalvaBex.Common
{
    public class HostHelpDeskSettings
    {
        public string ConnectionId { get; set; }
    }
}
