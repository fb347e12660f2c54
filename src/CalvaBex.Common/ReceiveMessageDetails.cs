/*
 * Command name and string parameters of an incoming message; @params escapes the C# keyword.
 */
using System.Collections.Generic;

namespace CalvaBex.Common
{
    public class ReceiveMessageDetails
    {
        public string command { get; set; }
        public Dictionary<string, string> @params { get; set; }
    }
}
