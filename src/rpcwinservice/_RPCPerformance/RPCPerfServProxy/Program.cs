/*
 * The entry point hands control to the Windows service runtime, which hosts a single
 * RPCPerfServProxyService instance.
 */
using System.ServiceProcess;

namespace CalvaBex.Host
{
    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new RPCPerfServProxyService() });
        }
    }
}
