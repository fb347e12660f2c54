/*
 * Outgoing command name with string parameters. Set replaces both, storing the given dictionary
 * reference itself rather than a copy.
 */
using System.Collections.Generic;

namespace CalvaBex.WebSockets
{
    public class MessageDetails
    {
        public string command { get; set; }
        public Dictionary<string, string> @params { get; set; }

        public void Set(string command, Dictionary<string, string> parameters)
        {
            this.command = command;
            @params = parameters;
        }
    }
}
