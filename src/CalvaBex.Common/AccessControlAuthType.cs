/*
 * String tags "Win" and "Pin" naming the two access-control authentication kinds.
 */
namespace CalvaBex.Common
{
    public static class AccessControlAuthType
    {
        public const string Win = "Win";
        public const string Pin = "Pin";
    }
}
