/*
 * Binds the shared launcher to RpcChat.exe and exposes its start, existence check and close
 * operations under chat-specific names.
 */
namespace CalvaBex.Host
{
    public class RpcAppChatConnect : RpcAppChatFTUConnect
    {
        public RpcAppChatConnect() : base("RpcChat.exe")
        {
        }

        public void startChatAppServer(RpcAppChatFTUStartParam param)
        {
            startApp(param);
        }

        public bool IsChatExists()
        {
            return isAppExists();
        }

        /// <summary>
        /// The id is looked up as the reference id that was used as the key when the app was
        /// started.
        /// </summary>
        public void CloseApp(string id)
        {
            closeApp(id);
        }
    }
}
