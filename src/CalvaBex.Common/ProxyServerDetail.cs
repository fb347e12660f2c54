/*
 * A relay URL with its latency. ToString prints the URL followed by the latency in parentheses.
 */
namespace CalvaBex.Common
{
    public class ProxyServerDetail
    {
        public string Url { get; set; }
        public long Latency { get; set; }

        public override string ToString()
        {
            return Url + " (latency " + Latency + ")";
        }
    }
}
