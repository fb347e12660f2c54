/*
 * Carries the connection, viewer and host details for an app launch, together with feature and
 * access-control settings. ProcessItem keeps one of these beside each process id. It is a plain
 * property bag with no behaviour of its own, so callers set every value.
 */
using CalvaBex.Common;

namespace CalvaBex.Host
{
    public class RpcAppStartParam
    {
        public string ReferenceID { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// UseSSL and IsWebLauncher default to false when they are not set, while the string and
        /// object properties default to null.
        /// </summary>
        public bool UseSSL { get; set; }
        public string MachineId { get; set; }
        public string ConnectionId { get; set; }
        public string MachineDescription { get; set; }
        public string UserName { get; set; }
        public string EncryptKeySelectMode { get; set; }
        public string RemoteVersion { get; set; }
        public string RemoteOS { get; set; }
        public string HostName { get; set; }
        public string ViewerIP { get; set; }
        public string HostIP { get; set; }
        public string ProxyServerLatency { get; set; }
        public string ProxyServerDomain { get; set; }
        public string FromMachineId { get; set; }
        public string ToUserName { get; set; }
        public string ViewerName { get; set; }
        public string BrowserId { get; set; }
        public bool IsWebLauncher { get; set; }
        public string RemoteUserName { get; set; }
        public string Token { get; set; }
        public Features AppFeatures { get; set; }
        public HostAccessControlSettings AccessControlSettings { get; set; }
        public string SessionKey { get; set; }
    }
}
