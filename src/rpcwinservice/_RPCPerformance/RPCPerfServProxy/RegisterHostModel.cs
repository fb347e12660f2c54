/*
 * Plain data classes with no logic: RegisterHostModel wraps a list of HostDetail host records
 * together with a request type and the requesting user.
 */
using System.Collections.Generic;

namespace CalvaBex.Host
{
    /// <summary>
    /// Every field, including times, flags, status and IP values, is a string, so callers must
    /// parse them. Renaming a property changes the name any name-based serializer reads or writes
    /// for it.
    /// </summary>
    public class HostDetail
    {
        public string host_register_time { get; set; }
        public string group_info { get; set; }
        public string flag5 { get; set; }
        public string flag4 { get; set; }
        public string flag3 { get; set; }
        public string flag2 { get; set; }
        public string flag1 { get; set; }
        public string viewer_last_session_time { get; set; }
        public string host_type { get; set; }
        public string viewer_session_close_time { get; set; }
        public string reconnect_flag { get; set; }
        public string wol { get; set; }
        public string host_os_version { get; set; }
        public string remotedata_status { get; set; }
        public string block { get; set; }
        public string host_ip { get; set; }
        public string comments { get; set; }
        public string viewer_ip { get; set; }
        public string host_os { get; set; }
        public string machine_id { get; set; }
        public string host_status { get; set; }
        public string version { get; set; }
        public string proxy { get; set; }
        public string host_name { get; set; }
        public string viewer_username { get; set; }
        public string username { get; set; }
    }

    public class RegisterHostModel
    {
        /// <summary>
        /// Has no initializer, so it is null until something assigns it.
        /// </summary>
        public List<HostDetail> host_details { get; set; }
        public string type { get; set; }
        public string requested_user { get; set; }
    }
}
