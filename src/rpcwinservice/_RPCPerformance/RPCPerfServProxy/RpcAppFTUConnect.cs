/*
 * Binds the shared launcher to RpcFileTransferServer.exe, returning the launch result and exposing
 * existence checks and closing.
 */
namespace CalvaBex.Host
{
    public class RpcAppFTUConnect : RpcAppChatFTUConnect
    {
        public RpcAppFTUConnect() : base("RpcFileTransferServer.exe")
        {
        }

        public bool startFTUAppServer(RpcAppChatFTUStartParam param)
        {
            return startApp(param);
        }

        public bool IsFTUServerExists()
        {
            return isAppExists();
        }

        /// <summary>
        /// The argument is looked up as a reference id, so it must match the ReferenceID given at
        /// start.
        /// </summary>
        public void CloseFTUServer(string machineId)
        {
            closeApp(machineId);
        }
    }
}
