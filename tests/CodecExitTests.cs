using System.IO;
using System.Linq;
using Xunit;

namespace CalvaBex.Tests
{
    public class CodecExitTests : HostTest
    {
        private string StartParamsFile
        {
            get { return Path.Combine(DataPath, "StartParams", Viewer + ".txt"); }
        }

        [Fact]
        public void AbnormalCodecExitRestartsIt()
        {
            StartSession();

            // A nonzero exit code counts as abnormal, so the codec is started again, reconnects
            // (second "connected") and keeps its start params.
            PlayApp("RpcCodec", "exit 3");

            WaitForApp("RpcCodec", "connected: RpcCodecPipe_" + Viewer, 2);
            Assert.True(File.Exists(StartParamsFile));
        }

        [Fact]
        public void NormalCodecExitCleansUpTheSession()
        {
            StartSession();

            PlayApp("RpcCodec", "exit 0");

            WaitFor(() => !File.Exists(StartParamsFile), 10000);
            WaitFor(() => HostUpdates().Any(u => (string)u["host_status"] == "1"), 10000);
            // After a normal exit the codec is never relaunched, so its log holds exactly one
            // start.
            Assert.Equal(1, Count(AppLog("RpcCodec"), "start:"));
        }

        [Fact]
        public void StopKeepsSavedSessionsAndTheNextStartRelaunchesThem()
        {
            StartSession();

            // Stopping the service unregisters the host and ends the codec, but the saved start
            // params stay.
            StopHost();
            Assert.False(IsRunning("RpcCodec"));
            Assert.DoesNotContain("PH_" + HostId, Get("/hosts"));
            Assert.True(File.Exists(StartParamsFile));

            // keepData keeps StartParams, so the restart relaunches the codec without a new
            // startHost; there is still just the one startViewer reply.
            StartHost(keepData: true);
            WaitForApp("RpcCodec", "connected: RpcCodecPipe_" + Viewer, 2);
            Assert.Single(Replies(), "startViewer");
        }
    }
}
