using CalvaBex.Common;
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

        [Fact]
        public void StartParamsOfAMachineIdWithFolderPartsStayInTheirFolder()
        {
            StartHost();
            // A machine id with folder parts must still save its start params in StartParams,
            // under the last part, and write nothing outside it.
            Send("startHost", StartHostParams(new { machineId = "../../../../tmp/" + Viewer }));

            WaitForReply("startViewer");
            WaitFor(() => File.Exists(Path.Combine(DataPath, "StartParams", Viewer + ".txt")), 5000);
            Assert.False(File.Exists(Path.Combine("/tmp", Viewer + ".txt")));
        }

        [Fact]
        public void StartHostWithoutTheCodecRepliesHostNotReady()
        {
            string codec = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "RpcCodec.exe");
            // Moving the codec aside makes it missing, and the finally block restores it for later
            // tests.
            File.Move(codec, codec + ".away");
            try
            {
                StartHost();
                Send("startHost", StartHostParams());

                WaitForReply("hostNotReady");
                Assert.DoesNotContain("startViewer", Replies());
            }
            finally
            {
                File.Move(codec + ".away", codec);
            }
        }

        [Fact]
        public void WindowsAuthenticationFailsThenLocksAfterThreeFailures()
        {
            Settings["AccessControlSettings"]["EnableWindowsAuthentication"] = true;
            StartHost();

            // The viewer sends the credentials encrypted with CredentialManager. The right account
            // starts the session and does not count toward the lock.
            Send("startHost", StartHostParams(new { enableAuth = "1", userNameWin = CredentialManager.Instance.encrypt("ann"), password = CredentialManager.Instance.encrypt("secret") }));
            WaitForReply("startViewer");

            // Wrong passwords after that are refused; tries 1 to 3 leave the host unlocked and the
            // fourth answers isLocked True. No session is started again.
            for (int i = 1; i <= 4; i++)
            {
                Send("startHost", StartHostParams(new { enableAuth = "1", userNameWin = CredentialManager.Instance.encrypt("ann"), password = CredentialManager.Instance.encrypt("wrong") }));
                var reply = WaitForReply("authenticateHostResponse", i);
                Assert.Equal("False", (string)reply["isAuthenticated"]);
                Assert.Equal(i == 4 ? "True" : "False", (string)reply["isLocked"]);
            }
            Assert.Single(Replies(), "startViewer");
        }

        [Fact]
        public void WindowsAuthenticationOfTheHostIsNotTurnedOffByTheViewer()
        {
            Settings["AccessControlSettings"]["EnableWindowsAuthentication"] = true;
            StartHost();

            // enableAuth = 0 from the viewer is ignored, so the host still asks for authentication
            // and starts nothing.
            Send("startHost", StartHostParams(new { enableAuth = "0" }));
            Assert.Equal("True", (string)WaitForReply("authenticateHostResponse")["enableWindowsAuth"]);
            Assert.DoesNotContain("startViewer", Replies());
        }

        [Fact]
        public void PermissionPromptGrantedStartsTheSession()
        {
            Settings["AccessControlSettings"]["EnableRequestPermission"] = true;
            StartHost();
            Send("startHost", StartHostParams());

            Assert.Equal("1005", (string)WaitForReply("requestPermissionNeeded")["permissionStatus"]);
            WaitForApp("RpcRequestPermission", "received: 1005|Bob|" + Viewer);
            Assert.DoesNotContain("startViewer", Replies());
            // 1001 from the prompt grants access.
            PlayApp("RpcRequestPermission", "1001");

            WaitForReply("startViewer");
            WaitForApp("RpcCodec", "connected: RpcCodecPipe_" + Viewer);
        }

        [Fact]
        public void PermissionPromptWithoutAnswerFollowsTheExpiryMode()
        {
            Settings["AccessControlSettings"]["EnableRequestPermission"] = true;
            // With no answer, the prompt expires and, under the expiry mode of Settings.json, the
            // session starts. Mode 1 changes the status sent to the viewer to 1006.
            Settings["AccessControlSettings"]["RequestExpiryTime"] = 8;
            StartHost();
            Send("startHost", StartHostParams());

            WaitForApp("RpcRequestPermission", "received: 1005|Bob|" + Viewer);
            WaitForReply("startViewer");

            Settings["AccessControlSettings"]["RequestExpiryMode"] = 1;
            WriteSettings();
            Send("startHost", StartHostParams(new { connectionId = "c2" }));
            Assert.Equal("1006", (string)WaitForReply("requestPermissionNeeded", 2)["permissionStatus"]);
        }

        [Fact]
        public void PersonalKeyAuthenticationChecksTheKey()
        {
            Settings["AccessControlSettings"]["EnablePersonalKeyAuthentication"] = true;
            Settings["AccessControlSettings"]["PersonalKey"] = CredentialManager.Instance.encrypt("1234");
            StartHost();

            Send("startHost", StartHostParams(new { personalKey = CredentialManager.Instance.encrypt("9999") }));
            // A wrong personal key is answered with authentication type Pin and no session.
            Assert.Equal("Pin", (string)WaitForReply("authenticateHostResponse")["authenticatedType"]);

            Send("startHost", StartHostParams(new { personalKey = CredentialManager.Instance.encrypt("1234") }));
            WaitForReply("startViewer");
        }
    }
}
