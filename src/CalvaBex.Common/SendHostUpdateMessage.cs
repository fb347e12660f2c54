/*
 * Outgoing message envelope: a type string plus HostUpdateStatus details.
 */
namespace CalvaBex.Common
{
    public class SendHostUpdateMessage
    {
        public string message_type { get; set; }
        public HostUpdateStatus details { get; set; }
    }
}
