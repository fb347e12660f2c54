using System.IO;
using Xunit;

namespace CalvaBex.Tests
{
    public class StartHostTests : HostTest
    {
        [Fact]
        public void StartHostRepliesStartViewerLaunchesTheCodecAndSavesStartParams()
        {
            StartHost();
            Send("startHost", StartHostParams());

            var reply = WaitForReply("startViewer");
            Assert.Equal("127.0.0.1", (string)reply["serverUrl"]);
            Assert.Equal("c1", (string)reply["connectionId"]);
            WaitForApp("RpcCodec", "connected: RpcCodecPipe_" + Viewer);
            WaitFor(() => File.Exists(Path.Combine(DataPath, "StartParams", Viewer + ".txt")), 5000);
        }
    }
}
