/*
 * A relay server entry that can be sorted by its measured response time.
 */
using System;

namespace CalvaBex.Common
{
    public class ProxyServerModel : IComparable<ProxyServerModel>
    {
        public string Name { get; set; }
        public string Domain { get; set; }
        public string IP { get; set; }
        public bool UseSSL { get; set; }
        public long ResponseTime { get; set; }

        /// <summary>
        /// Orders by ResponseTime ascending, so a sort puts the fastest server first. A null other
        /// counts as smaller, so nulls sort to the front.
        /// </summary>
        public int CompareTo(ProxyServerModel other)
        {
            if (other == null)
            {
                return 1;
            }
            return ResponseTime.CompareTo(other.ResponseTime);
        }
    }
}
