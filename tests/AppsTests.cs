using System.IO;
using System.Linq;
using Xunit;

namespace CalvaBex.Tests
{
    public class AppsTests : HostTest
    {
        private object AppParams()
        {
            return new { machineId = Viewer, connectionId = "c1", viewerVersion = "1.0.300.0", remoteOS = "0", viewerName = "Bob", fileTransferAuth = "true" };
        }

        private void DropFileTransferLog()
        {
            Directory.CreateDirectory(Path.Combine(DataPath, "FileTransferLog"));
            // The host picks up the log named <Viewer>_download.json when the session closes. The
            // test expects the listed files to reach the web API in this order.
            File.WriteAllText(Path.Combine(DataPath, "FileTransferLog", Viewer + "_download.json"), "{\"session_id\":\"" + Viewer + "\",\"token\":\"t0k\",\"proxy_topic\":\"PH_" + HostId + "\",\"files\":[\"report.pdf\",\"notes.txt\"]}");
        }

        [Fact]
        public void StartChatServerLaunchesChatAndRepliesStartChatClient()
        {
            StartHost();
            Send("startChatServer", AppParams());

            var reply = WaitForReply("startChatClient");
            Assert.Equal(Viewer, (string)reply["machineId"]);
            Assert.Equal("False", (string)reply["hostInitiated"]);
            WaitForApp("RpcChat", "start: params=");
        }

        [Fact]
        public void StartAndCloseFileTransferServer()
        {
            StartHost();
            Send("startFTUServer", AppParams());

            Assert.Equal(Viewer, (string)WaitForReply("startFTUClient")["machineId"]);
            WaitForApp("RpcFileTransferServer", "start: params=");
            Assert.True(IsRunning("RpcFileTransferServer"));

            Send("closeFTUServer", new { machineId = Viewer });
            WaitFor(() => !IsRunning("RpcFileTransferServer"), 10000);
        }

        [Fact]
        public void FileTransferLogIsSentToTheWebApiWhenTheSessionCloses()
        {
            StartSession();
            DropFileTransferLog();

            // 1014 is the codec's close message; it is what sends the transfer log.
            PlayApp("RpcCodec", "1014|{}");

            WaitFor(() => ApiRecords("updateFileTransfer", r => (string)r["SessionId"] == Viewer).Any(), 15000);
            var record = ApiRecords("updateFileTransfer", r => (string)r["SessionId"] == Viewer).Single();
            Assert.Equal(new[] { "report.pdf", "notes.txt" }, record["Files"].Select(f => (string)f["FileName"]).ToArray());
            // Once the log has been sent, its file is removed.
            WaitFor(() => Directory.GetFiles(Path.Combine(DataPath, "FileTransferLog")).Length == 0, 5000);
        }

        [Fact]
        public void FileTransferLogIsKeptWhenTheWebApiFails()
        {
            StartSession();
            DropFileTransferLog();
            Settings["ApiUrl"] = "http://127.0.0.1:5099/api";
            WriteSettings();

            PlayApp("RpcCodec", "1014|{}");

            WaitFor(() => ServiceLog().Contains("Exception in UpdateFileTransferAsync api call"), 15000);
            // A failed send keeps the log file for a later try, and no record reaches the API.
            Assert.Single(Directory.GetFiles(Path.Combine(DataPath, "FileTransferLog")));
            Assert.Empty(ApiRecords("updateFileTransfer", r => (string)r["SessionId"] == Viewer));
        }

        [Fact]
        public void RestartHostLaunchesTheUtilityWithTheMode()
        {
            StartHost();
            Send("restartHost", new { restartMode = "2" });

            // The utility gets the fixed id and the restart mode on its command line.
            WaitForApp("RpcUtility", "C380E59A-4724-4107-9654-D7005E892675 restartMode=2");
        }

        [Fact]
        public void GetHostFeaturesRepliesTheFeatures()
        {
            // Only chat is turned off; the file transfer and restart flags come from Settings.json
            // and must still reply "true".
            Settings["Features"]["EnableChat"] = false;
            StartHost();
            Send("getHostFeatures");

            var reply = WaitForReply("hostFeatures");
            Assert.Equal("true", (string)reply["enableFT"]);
            Assert.Equal("false", (string)reply["enableChat"]);
            Assert.Equal("true", (string)reply["enableRestart"]);
        }

        [Fact]
        public void HostDetailUpdateSendsTheViewerDetails()
        {
            StartHost();
            Send("hostDetailUpdate", new { viewerIp = "10.1.2.3", viewerLastSessionTime = "2026-12-11 09:00:00" });

            WaitFor(() => HostUpdates().Any(u => (string)u["viewer_ip"] == "10.1.2.3" && (string)u["viewer_last_session_time"] == "2026-12-11 09:00:00"), 10000);
        }

        [Fact]
        public void CodecHostExitStopsAPendingPermissionPrompt()
        {
            Settings["AccessControlSettings"]["EnableRequestPermission"] = true;
            StartHost();
            Send("startHost", StartHostParams());
            WaitForApp("RpcRequestPermission", "received: 1005|Bob|" + Viewer);

            // codecHostExit for a viewer with a pending prompt must end the prompt without
            // starting a session.
            Send("codecHostExit", new { machineId = Viewer });

            WaitFor(() => !IsRunning("RpcRequestPermission"), 10000);
            // Waits a second more so that a late startViewer would still show up in the replies.
            System.Threading.Thread.Sleep(1000);
            Assert.DoesNotContain("startViewer", Replies());
        }

        [Fact]
        public void UploadHostLogPutsTheZippedLogsAtTheUploadUrl()
        {
            StartHost();
            Send("uploadHostLog", new { logPath = ServerFixture.Url + "/upload/" + HostId + ".zip?sig=1", machineId = HostId });

            string zip = null;
            WaitFor(() => { try { zip = Get("/upload/" + HostId + ".zip"); return true; } catch { return false; } }, 15000);
            // A zip file starts with the bytes "PK".
            Assert.StartsWith("PK", zip);
        }

        [Fact]
        public void UserWebSettingChangeInstallsTheRemotePrinter()
        {
            StartSession();
            Send("userWebSettingChange", new { enableRemotePrint = "1" });

            WaitFor(() => ServiceLog().Contains("Virtual printer installed"), 10000);
        }

        [Fact]
        public void MissingChatOrFileTransferServerRepliesNotReady()
        {
            string[] apps = { "RpcChat.exe", "RpcFileTransferServer.exe" };
            foreach (string app in apps)
            {
                // Moving the exe aside makes it missing to the host. The finally block must move
                // it back, or later tests lose the app; a leftover .away file from an aborted run
                // makes this Move throw.
                File.Move(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, app), Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, app + ".away"));
            }
            try
            {
                StartHost();
                Send("startChatServer", AppParams());
                WaitForReply("hostNotReadyChat");
                Send("startFTUServer", AppParams());
                WaitForReply("hostNotReadyFileTransfer");
            }
            finally
            {
                foreach (string app in apps)
                {
                    File.Move(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, app + ".away"), Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, app));
                }
            }
        }

        [Fact]
        public void FileTransferBlockedByThePolicyPackage()
        {
            // A policy package is set and turns file transfer off, while the viewer still asks for
            // it with enableFT = 1.
            Settings["Features"]["PolicyUniqueId"] = "P1";
            Settings["Features"]["EnableFileTransfer"] = false;
            StartHost();
            Send("startFTUServer", new { machineId = Viewer, connectionId = "c1", viewerVersion = "1.0.300.0", remoteOS = "0", fileTransferAuth = "true", enableFT = "1" });

            WaitForReply("ftuPolicyResponse");
            Assert.False(IsRunning("RpcFileTransferServer"));
        }
    }
}
