/*
 * Numeric command codes in the 1000 range, each name ending with its code.
 */
namespace CalvaBex.Common
{
    public enum CalvaBexPerformanceCodecCommands
    {
        PERMISSIONGRANTED1001 = 1001,
        NOACTION1002 = 1002,
        REQUESTPERMISSIONNEEDED1005 = 1005,
        NOACTION1006 = 1006
    }
}
