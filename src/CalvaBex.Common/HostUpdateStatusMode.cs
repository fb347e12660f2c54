/*
 * Host status update kinds, numbered from 1 to 4 in declaration order.
 */
namespace CalvaBex.Common
{
    public enum HostUpdateStatusMode
    {
        ViewerDetails = 1,
        RemotedataStatus = 2,
        HostStatus = 3,
        ViewerSessionClose = 4
    }
}
