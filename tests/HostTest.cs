using CalvaBex.Host;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvaBex.Tests
{
    // The stand-in server (stubs/CalvaBexServer), started once for all tests on 127.0.0.1.
    public class ServerFixture : IDisposable
    {
        public const string Url = "http://127.0.0.1:5091";
        /// <summary>
        /// BaseDirectory is tests/bin/Debug/&lt;framework&gt;/, and four levels above it is the
        /// repository root.
        /// </summary>
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        private readonly Process server;

        public ServerFixture()
        {
            string dll = Path.Combine(RepoRoot, "stubs", "CalvaBexServer", "bin", "Debug", "net10.0", "CalvaBexServer.dll");
            // The server accepts only the token t0k; RegisterTests sets another token to see it
            // refused.
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + Url + " --token t0k") { UseShellExecute = false, RedirectStandardOutput = true });
            // The redirected output must be read, or a full pipe buffer can stall the server; the
            // empty handler just drains it.
            server.OutputDataReceived += (s, e) => { };
            server.BeginOutputReadLine();
            // Get throws until the server listens, so the fixture waits up to 30 s for /hosts to
            // answer.
            HostTest.WaitFor(() => { try { HostTest.Get("/hosts"); return true; } catch { return false; } }, 30000);
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<ServerFixture>
    {
    }

    // The service as mono-service runs it: OnStart / OnStop of the real service class.
    public class TestService : RPCPerfServProxyService
    {
        public void Start() { OnStart(null); }
        public void StopService() { OnStop(); }
    }

    [Collection("host")]
    public abstract class HostTest : IDisposable
    {
        public static readonly string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalvaBex");
        public static readonly string StandInPath = Path.Combine(Path.GetTempPath(), "calvabex-standins");
        private static readonly HttpClient http = new HttpClient();
        private static int counter;

        protected readonly string HostId;
        protected readonly string Viewer;
        protected JObject Settings;
        private TestService service;
        private long logStart;

        protected HostTest()
        {
            // The time of day plus a per-process counter keeps ids apart within a run and from
            // data of earlier runs on the same server: at 10:30:45 the third test gets H1030453
            // and V1030453.
            int n = Interlocked.Increment(ref counter);
            string run = DateTime.UtcNow.ToString("HHmmss");
            HostId = "H" + run + n;
            Viewer = "V" + run + n;
            Settings = JObject.Parse(File.ReadAllText(Path.Combine(ServerFixture.RepoRoot, "stubs", "Settings.json")));
            Settings["Registration"]["BrokerServer"] = "ws://127.0.0.1:5091";
            Settings["Registration"]["MachineID"] = HostId;
            Settings["ApiUrl"] = ServerFixture.Url + "/api";
            Settings["PublicIPUrl"] = ServerFixture.Url + "/ip";
        }

        protected void StartHost(bool waitConnected = true, bool keepData = false)
        {
            EndStandIns();
            foreach (string folder in new[] { "AccessLog", "StartParams", "FileTransferLog", "Whiteboard" })
            {
                if (!keepData && Directory.Exists(Path.Combine(DataPath, folder)))
                {
                    Directory.Delete(Path.Combine(DataPath, folder), true);
                }
            }
            if (!keepData && Directory.Exists(StandInPath))
            {
                Directory.Delete(StandInPath, true);
            }
            WriteSettings();
            // ann/secret is the one account the logon stub accepts; the Windows authentication and
            // admin credential tests use it.
            File.WriteAllText(Path.Combine(DataPath, "WindowsAccount.json"), "{\"UserName\":\"ann\",\"Password\":\"secret\"}");
            // ServiceLog reads only from this offset, so each test sees just the log it caused;
            // the log file is appended to across tests.
            logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

            service = new TestService();
            service.Start();
            if (waitConnected)
            {
                // A registered host shows on the server as PH_<HostId>.
                WaitFor(() => Get("/hosts").Contains("PH_" + HostId), 20000);
            }
        }

        protected void WriteSettings()
        {
            Directory.CreateDirectory(DataPath);
            File.WriteAllText(Path.Combine(DataPath, "Settings.json"), Settings.ToString());
        }

        protected void StopHost()
        {
            service?.StopService();
            service = null;
        }

        public void Dispose()
        {
            StopHost();
            EndStandIns();
        }

        // Ends this run's stand-ins by their own way out: `exit 0` into the control file of each that has a log.
        private static void EndStandIns()
        {
            if (!Directory.Exists(StandInPath))
            {
                return;
            }
            string[] names = Directory.GetFiles(StandInPath, "*.log").Select(Path.GetFileNameWithoutExtension).ToArray();
            foreach (string name in names)
            {
                PlayApp(name, "exit 0");
            }
            WaitFor(() => !names.Any(IsRunning), 20000, "stand-ins to exit");
        }

        // The viewer: sends a command to this host through the broker, reads what the host sent back.
        protected void Send(string command, object parameters = null)
        {
            var message = new JObject
            {
                ["from_machine_id"] = Viewer,
                ["from_username"] = "bob",
                ["message_details"] = new JObject { ["command"] = command, ["params"] = parameters == null ? new JObject() : JObject.FromObject(parameters) }
            };
            // The message is posted as if from the viewer, and the server hands it to PH_<HostId>.
            var response = http.PostAsync(ServerFixture.Url + "/viewer/send?host=PH_" + HostId, new StringContent(message.ToString(), Encoding.UTF8, "application/json")).Result;
            Assert.True(response.IsSuccessStatusCode, "viewer send " + command);
        }

        // A session: startHost answered, the codec launched and connected to its pipe.
        protected void StartSession()
        {
            StartHost();
            Send("startHost", StartHostParams());
            WaitForReply("startViewer");
            WaitForApp("RpcCodec", "connected: RpcCodecPipe_" + Viewer);
        }

        protected object StartHostParams(object extra = null)
        {
            var parameters = JObject.FromObject(new { machineId = Viewer, connectionId = "c1", viewerVersion = "1.0.300.0", viewerName = "Bob", viewerIp = "10.9.9.9", remoteOS = "0" });
            if (extra != null)
            {
                parameters.Merge(JObject.FromObject(extra));
            }
            return parameters;
        }

        protected string[] Replies()
        {
            // Replies are the commands of every message this viewer received, in order, so repeats
            // stay visible.
            return JArray.Parse(Get("/viewer/messages?machine_id=" + Viewer)).Select(m => (string)m["message_details"]["command"]).ToArray();
        }

        protected JObject WaitForReply(string command, int count = 1, int timeoutMs = 20000)
        {
            JToken found = null;
            WaitFor(() =>
            {
                // count is 1-based, so count 2 skips the first match and returns the second one.
                found = JArray.Parse(Get("/viewer/messages?machine_id=" + Viewer)).Where(m => (string)m["message_details"]["command"] == command).Skip(count - 1).FirstOrDefault();
                return found != null;
            }, timeoutMs, "reply " + command + " #" + count);
            return (JObject)found["message_details"]["params"];
        }

        protected JArray HostUpdates()
        {
            return JArray.Parse(Get("/viewer/hostupdates?host=PH_" + HostId));
        }

        protected static JObject[] ApiRecords(string endpoint, Func<JObject, bool> match)
        {
            return JArray.Parse(Get("/api/records")).Where(r => (string)r["endpoint"] == endpoint).Select(r => (JObject)r["input"]).Where(match).ToArray();
        }

        // The apps: the stand-in app's log, and its control file.
        protected static string AppLog(string name)
        {
            string file = Path.Combine(StandInPath, name + ".log");
            if (!File.Exists(file))
            {
                return string.Empty;
            }
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        protected static int Count(string text, string part)
        {
            // This counts non-overlapping matches: "a-a-a" and "a" give (5 − 2) / 1 = 3. An empty
            // part divides by zero.
            return (text.Length - text.Replace(part, string.Empty).Length) / part.Length;
        }

        protected static void PlayApp(string name, string line)
        {
            File.AppendAllText(Path.Combine(StandInPath, name + ".in"), line + "\n");
        }

        protected static void WaitForApp(string name, string part, int count = 1)
        {
            // The timeout message carries the whole log to show what the app did instead.
            WaitFor(() => Count(AppLog(name), part) >= count, 20000, name + " log to hold " + count + " x " + part + ":\n" + AppLog(name));
        }

        // Whether a stand-in whose pid its log holds still runs under that name.
        protected static bool IsRunning(string name)
        {
            // A log holds one pid per start, so a restarted app has several. The pid must still
            // run this name's exe, since the number may now belong to another process.
            foreach (Match pid in Regex.Matches(AppLog(name), @"^pid: (\d+)", RegexOptions.Multiline))
            {
                try
                {
                    if (File.ReadAllText("/proc/" + pid.Groups[1].Value + "/cmdline").Contains(name + ".exe"))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                }
            }
            return false;
        }

        protected static string LogFile
        {
            get { return Path.Combine(DataPath, "Logs", "RPCPerfServProxy.log"); }
        }

        protected string ServiceLog()
        {
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(logStart, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public static string Get(string path)
        {
            return http.GetStringAsync(ServerFixture.Url + path).Result;
        }

        public static void WaitFor(Func<bool> condition, int timeoutMs, string what = "condition")
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before any wait, every 100 ms after that. Its exceptions
            // are passed through, so callers that poll a failing Get catch them themselves.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }
                Thread.Sleep(100);
            }
        }
    }
}
