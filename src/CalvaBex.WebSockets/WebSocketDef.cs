/*
 * Message type strings; WebSocketManager matches "ping" in incoming JSON, and ErrorMessageModel
 * matches "error".
 */
namespace CalvaBex.WebSockets
{
    public static class WebSocketDef
    {
        public const string MESSAGE_TYPE__MESSAGE_TO = "message_to";
        public const string MESSAGE_TYPE__HOST_DETAILS_UPDATE = "host_details_update";
        public const string MESSAGE_TYPE__PING = "ping";
        public const string MESSAGE_TYPE__ERROR = "error";
    }
}
