/*
 * Incoming message with sender ids and a command that carries string parameters. The parameter
 * helpers create missing details and parameter objects on demand, so reads never hit null, though
 * they may attach empty objects to the message. The static helpers read a value from any parameter
 * dictionary and fall back to a caller-given default.
 */
using System.Collections.Generic;

namespace CalvaBex.Common
{
    public class ReceiveMessageModel
    {
        public string message_type { get; set; }
        public string from_machine_id { get; set; }
        public string from_username { get; set; }
        public ReceiveMessageDetails message_details { get; set; }

        public bool isValid()
        {
            // Valid only for type "message_from" with a non-empty command.
            return message_type == "message_from" && !string.IsNullOrEmpty(getCommand());
        }

        public string getCommand()
        {
            return message_details?.command ?? string.Empty;
        }

        /// <summary>
        /// Creates details and params lazily and returns the live dictionary, so AddParam and
        /// RemoveParam change the message itself.
        /// </summary>
        public Dictionary<string, string> getParams()
        {
            if (message_details == null)
            {
                message_details = new ReceiveMessageDetails();
            }
            if (message_details.@params == null)
            {
                message_details.@params = new Dictionary<string, string>();
            }
            return message_details.@params;
        }

        public string getReplyToUserName()
        {
            return from_username;
        }

        public bool IsKeyExists(string key)
        {
            return getParams().ContainsKey(key);
        }

        public void AddParam(string key, string value)
        {
            getParams()[key] = value;
        }

        public void RemoveParam(string key)
        {
            getParams().Remove(key);
        }

        public static string GetStringParam(Dictionary<string, string> values, string key, string defaultValue)
        {
            string value;
            // A null dictionary, null key, missing key or null value all give the default. An
            // empty string value is returned as it is.
            if (values != null && key != null && values.TryGetValue(key, out value) && value != null)
            {
                return value;
            }
            return defaultValue;
        }

        public static bool GetBoolParam(Dictionary<string, string> values, string key, bool defaultValue)
        {
            // Trimmed. An absent key becomes an empty string and falls through to the default.
            string value = GetStringParam(values, key, string.Empty).Trim();
            bool result;
            // Accepts true or false in any letter case first, then "1" and "0". For example, "
            // TRUE " gives true, while "yes" gives the default.
            if (bool.TryParse(value, out result))
            {
                return result;
            }
            if (value == "1")
            {
                return true;
            }
            if (value == "0")
            {
                return false;
            }
            return defaultValue;
        }
    }
}
