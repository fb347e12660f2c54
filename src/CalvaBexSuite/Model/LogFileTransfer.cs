/*
 * Request body for updateFileTransfer that pairs the session, token and proxy topic with the
 * transferred files as FileDetail entries.
 */
using System.Collections.Generic;

namespace CalvaBexSuite.Model
{
    public class LogFileTransfer
    {
        public string SessionId { get; set; }
        public string Token { get; set; }
        public string ProxyTopic { get; set; }
        public List<FileDetail> Files { get; set; }
    }
}
