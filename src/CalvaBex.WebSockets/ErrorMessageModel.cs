/*
 * Incoming error message. isValid needs type "error" and a non-empty error code, while isError
 * checks only the type.
 */
namespace CalvaBex.WebSockets
{
    public class ErrorMessageModel
    {
        public string message_type { get; set; }
        public string error_code { get; set; }
        public string desc { get; set; }

        public bool isValid()
        {
            return isError() && !string.IsNullOrEmpty(error_code);
        }

        public bool isError()
        {
            return message_type == WebSocketDef.MESSAGE_TYPE__ERROR;
        }
    }
}
