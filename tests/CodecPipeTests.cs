using System.IO;
using System.Linq;
using Xunit;

namespace CalvaBex.Tests
{
    public class CodecPipeTests : HostTest
    {
        [Fact]
        public void StartTimeAndCloseReachTheHostStatusAndTheAccessNotifier()
        {
            StartSession();

            PlayApp("RpcCodec", "1008|{\"StartTime\":\"2026-12-11 10:00:00\",\"ConnectionType\":\"TCP\"}");
            WaitForApp("RpcAccessNotifier", "received: 1001|Bob|" + Viewer);
            WaitFor(() => HostUpdates().Any(u => (string)u["host_status"] == "2") && HostUpdates().Any(u => (string)u["viewer_ip"] == "10.9.9.9"), 10000);

            PlayApp("RpcCodec", "1014|{}");
            WaitForApp("RpcAccessNotifier", "received: 1002|Bob|" + Viewer);
            // After 1014 the host status goes back to 1, a close time is sent and the start params
            // file is deleted.
            WaitFor(() => HostUpdates().Any(u => (string)u["host_status"] == "1") && HostUpdates().Any(u => u["viewer_session_close_time"] != null), 10000);
            WaitFor(() => !File.Exists(Path.Combine(DataPath, "StartParams", Viewer + ".txt")), 10000);
        }

        [Fact]
        public void RdpSwitchSessionRestartsTheCodec()
        {
            StartSession();

            // An RDP session switch restarts the codec without a new startViewer reply.
            PlayApp("RpcCodec", "1016|{\"RDPSessionId\":\"0\"}");

            WaitForApp("RpcCodec", "connected: RpcCodecPipe_" + Viewer, 2);
            Assert.Single(Replies(), "startViewer");
        }

        [Fact]
        public void ProxyServerFailMovesToTheNextServerThenBrokerNotReady()
        {
            StartSession();

            for (int position = 2; position <= 5; position++)
            {
                PlayApp("RpcCodec", "1017|{}");
                Assert.Equal("127.0.0." + position, (string)WaitForReply("startViewer", position)["serverUrl"]);
                WaitForApp("RpcCodec", "connected: RpcCodecPipe_" + Viewer, position);
            }
            // A failure on the last server leaves no server to try, so the reply is
            // brokerNotReady.
            PlayApp("RpcCodec", "1017|{}");

            WaitForReply("brokerNotReady");
        }

        [Fact]
        public void InvalidTokenFromTheCodecIsPassedToTheViewer()
        {
            StartSession();

            PlayApp("RpcCodec", "1018|{}");

            WaitForReply("invalidToken");
        }

        [Fact]
        public void AdminCredentialsAreCheckedAndTheOutcomeWrittenToTheCodec()
        {
            StartSession();

            // The credentials are checked against the ann/secret account that StartHost writes;
            // 2004|0 is written back for a wrong password, 2004|1 for the right one.
            PlayApp("RpcCodec", "1019|{\"AdminCredentials\":\"ann|wrong\"}");
            WaitForApp("RpcCodec", "received: 2004|0");
            PlayApp("RpcCodec", "1019|{\"AdminCredentials\":\"ann|secret\"}");
            WaitForApp("RpcCodec", "received: 2004|1");
        }

        [Fact]
        public void StickyNotesMessageStartsStickyNotesWithTheSession()
        {
            StartSession();

            PlayApp("RpcCodec", "1020|{}");

            // Sticky notes are started and told the session as "1001|<viewer name>|<viewer id>".
            WaitForApp("RpcStickyNotes", "received: 1001|Bob|" + Viewer);

            // The app ends without its close code: the next message starts it again.
            PlayApp("RpcStickyNotes", "exit 0");
            WaitFor(() => !IsRunning("RpcStickyNotes"), 10000);
            PlayApp("RpcCodec", "1020|{}");
            WaitForApp("RpcStickyNotes", "received: 1001|Bob|" + Viewer, 2);
        }
    }
}
