/*
 * Status fields carried as the details of a SendHostUpdateMessage, all held as strings.
 */
namespace CalvaBex.Common
{
    public class HostUpdateStatus
    {
        public string viewer_ip { get; set; }
        public string viewer_last_session_time { get; set; }
        public string viewer_session_close_time { get; set; }
        public string remotedata_status { get; set; }
        public string host_status { get; set; }
        public string flag10 { get; set; }
    }
}
