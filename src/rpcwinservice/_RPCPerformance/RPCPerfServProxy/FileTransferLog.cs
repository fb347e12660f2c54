/*
 * JSON shape of a file transfer log file, using snake_case property names. fileName is left out of
 * JSON; it is set to the path the log was read from and used to match retry entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CalvaBex.Host
{
    public class FileTransferLog
    {
        public string session_id { get; set; }
        public string token { get; set; }
        public string proxy_topic { get; set; }
        public List<string> files { get; set; }

        [JsonIgnore]
        public string fileName { get; set; }
    }
}
