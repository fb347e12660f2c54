using CalvaBex.Common;

namespace CalvaBex.Host
{
    /// <summary>
    /// Carries the code the permission app answered, or "0" on timeout or disconnect, together with
    /// the original request.
    /// </summary>
    public class RequestPermissionPipe
    {
        public string PermissionType { get; set; }
        public ReceiveMessageModel ReceiveMessageData { get; set; }
    }
}
