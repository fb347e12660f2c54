/*
 * Up to five relay servers in fixed slots, read from the "NearestServers" settings section, which
 * yields null when absent.
 */
namespace CalvaBex.Common
{
    public class ProxyServers
    {
        public ProxyServerDetail Server1 { get; set; }
        public ProxyServerDetail Server2 { get; set; }
        public ProxyServerDetail Server3 { get; set; }
        public ProxyServerDetail Server4 { get; set; }
        public ProxyServerDetail Server5 { get; set; }
    }
}
