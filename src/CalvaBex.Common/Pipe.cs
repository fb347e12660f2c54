/*
 * Describes one viewer-to-host session: names and addresses of both sides, remote version and OS,
 * relay, latency, timing, codec status and flags for API progress. Every field is a plain settable
 * property that holds whatever it is given.
 */
namespace CalvaBex.Common
{
    public class Pipe
    {
        public string Name { get; set; }
        public string FromMachineId { get; set; }
        public string ToUserName { get; set; }
        public string ViewerName { get; set; }
        public string ViewerIP { get; set; }
        public string HostName { get; set; }
        public string HostIP { get; set; }
        public string RemoteVersion { get; set; }
        public string RemoteOS { get; set; }
        public string BrowserId { get; set; }
        public string ProxyServer { get; set; }
        public int Latency { get; set; }
        public string ConnectionType { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string LogSessionId { get; set; }
        public bool ApiCallInProgress { get; set; }
        public bool CanProceedWithConnectionTypeApi { get; set; }
        public CodecConnectionStatus CodecConnectionStatus { get; set; }
        public string RDPSessionId { get; set; }
        public string AdminCredentials { get; set; }

        /// <summary>
        /// Under Json.NET's ShouldSerialize naming convention, returning false keeps
        /// AdminCredentials out of serialized output while the property stays usable in memory.
        /// </summary>
        public bool ShouldSerializeAdminCredentials()
        {
            return false;
        }
    }
}
