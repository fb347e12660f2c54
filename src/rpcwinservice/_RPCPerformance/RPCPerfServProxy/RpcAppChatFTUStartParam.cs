/*
 * Launch parameters for the chat and file-transfer helpers. startApp serializes the whole object
 * to JSON for the child's command line.
 */
namespace CalvaBex.Host
{
    public class RpcAppChatFTUStartParam
    {
        public string Server { get; set; }
        public string UserName { get; set; }
        public string MachineId { get; set; }
        /// <summary>
        /// Serves as the dictionary key for the launched process and as the id that close calls
        /// look up.
        /// </summary>
        public string ReferenceID { get; set; }
        public string ConnectionId { get; set; }
        public string Token { get; set; }
        public string ViewerName { get; set; }
        public string RemoteVersion { get; set; }
        public string RemoteOS { get; set; }
        public string HostName { get; set; }
        public string ViewerIP { get; set; }
        public string HostMachineId { get; set; }
        public string HostIP { get; set; }
        public string UserNameViewer { get; set; }
        public string TokenViewer { get; set; }
    }
}
