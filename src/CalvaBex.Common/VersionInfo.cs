/*
 * Four-part version number that compares part by part, with < and > as the only comparison
 * operators.
 */
using System.Globalization;

namespace CalvaBex.Common
{
    public class VersionInfo
    {
        /// <summary>
        /// Parts that are never set stay 0, so "1.2" becomes 1.2.0.0.
        /// </summary>
        private readonly int[] parts = new int[4];

        public VersionInfo(string version)
        {
            string[] items = (version ?? string.Empty).Split('.');
            for (int i = 0; i < parts.Length && i < items.Length; i++)
            {
                int value;
                // NumberStyles.None accepts digits only, so a signed or non-numeric part stays 0;
                // for example, "1.x.3" becomes 1.0.3.0. Parts beyond the fourth are ignored.
                if (int.TryParse(items[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value))
                {
                    parts[i] = value;
                }
            }
        }

        public VersionInfo(int major, int minor, int build, int revision)
        {
            parts[0] = major;
            parts[1] = minor;
            parts[2] = build;
            parts[3] = revision;
        }

        public static bool operator >(VersionInfo a, VersionInfo b)
        {
            return Compare(a, b) > 0;
        }

        public static bool operator <(VersionInfo a, VersionInfo b)
        {
            return Compare(a, b) < 0;
        }

        private static int Compare(VersionInfo a, VersionInfo b)
        {
            for (int i = 0; i < 4; i++)
            {
                int left = a == null ? 0 : a.parts[i];
                int right = b == null ? 0 : b.parts[i];
                if (left != right)
                {
                    return left.CompareTo(right);
                }
            }
            return 0;
        }
    }
}
