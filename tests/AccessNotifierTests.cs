using Xunit;

namespace CalvaBex.Tests
{
    public class AccessNotifierTests : HostTest
    {
        [Fact]
        public void NotifierEndsTheSessionStartsTheWhiteboardAndTheChat()
        {
            StartSession();
            // The 1008 start message is what brings up the access notifier, so its pipe must be
            // connected before any 20xx command is played into it.
            PlayApp("RpcCodec", "1008|{\"StartTime\":\"2026-12-11 10:00:00\",\"ConnectionType\":\"TCP\"}");
            WaitForApp("RpcAccessNotifier", "connected: RpcAccessNotifierPipe");

            // 2002 with the viewer id starts the whiteboard overlay, and that id shows in its log
            // as its ppid.
            PlayApp("RpcAccessNotifier", "2002|" + Viewer);
            WaitForApp("ScribblerOverlay", "ppid=" + Viewer);

            PlayApp("RpcAccessNotifier", "2003");
            // Chat started from the notifier is host-initiated, unlike the viewer's
            // startChatServer in AppsTests.
            Assert.Equal("True", (string)WaitForReply("startChatClient")["hostInitiated"]);
            WaitForApp("RpcChat", "start: params=");

            // 2001 ends the session, and the viewer is told with codecViewerExit.
            PlayApp("RpcAccessNotifier", "2001|" + Viewer);
            WaitForReply("codecViewerExit");
        }
    }
}
