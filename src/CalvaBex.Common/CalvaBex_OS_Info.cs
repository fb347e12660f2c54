/*
 * Maps a remote PlatformType value to an OS_TYPE code. Mac gives 2, and any other value, including
 * unknown ones, gives 1.
 */
namespace CalvaBex.Common
{
    public static class CalvaBex_OS_Info
    {
        public enum OS_TYPE
        {
            OT_WIN = 1,
            OT_MAC = 2
        }

        public static int GetOS_Type(int remoteOS)
        {
            if (remoteOS == (int)PlatformType.Mac)
            {
                return (int)OS_TYPE.OT_MAC;
            }
            return (int)OS_TYPE.OT_WIN;
        }
    }
}
