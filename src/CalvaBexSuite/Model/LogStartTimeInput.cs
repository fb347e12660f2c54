/*
 * Request body for the updateStartTime endpoint that describes a session's user, host, viewer,
 * proxy and machine. Times, latency and addresses are strings. Viewer type and the
 * performance-session flag are integers.
 */
namespace CalvaBexSuite.Model
{
    public class LogStartTimeInput
    {
        public string UserName { get; set; }
        public string HostName { get; set; }
        public string ViewerIP { get; set; }
        public string StartTime { get; set; }
        public string Latency { get; set; }
        public string ProxyServer { get; set; }
        public string MachineID { get; set; }
        public int ViewerType { get; set; }
        public string ConnectionType { get; set; }
        public int IsPerformanceSession { get; set; }
        public string HostIP { get; set; }
    }
}
