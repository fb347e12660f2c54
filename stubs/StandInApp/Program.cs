// Stand-in for the CalvaBex suite's programs that the host service launches beside its exe: codec (RpcCodec.exe),
// chat (RpcChat.exe), file-transfer server (RpcFileTransferServer.exe), access notifier (RpcAccessNotifier.exe),
// permission prompt (RpcRequestPermission.exe), sticky notes (RpcStickyNotes.exe), whiteboard overlay (ScribblerOverlay.exe)
// and utility (RpcUtility.exe). One program, copied under each name; its name is its exe's file name.
// It logs its command line and pid to <temp>/calvabex-standins/<name>.log. With `pipe=<name>` (or, as RpcStickyNotes, the fixed
// RpcStickyNotesPipe) it connects to the host's pipe as the real program would, logs each line received ("received: ..."),
// and exits 0 when the host closes the pipe. Each full line appended to <temp>/calvabex-standins/<name>.in is written into
// the pipe ("sent: ..."); the line `exit N` ends it with code N.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace CalvaBex.StandIn
{
    public static class Program
    {
        private static readonly object logLock = new object();
        private static string logPath;

        public static int Main(string[] args)
        {
            string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            string folder = Path.Combine(Path.GetTempPath(), "calvabex-standins");
            Directory.CreateDirectory(folder);
            logPath = Path.Combine(folder, name + ".log");
            string controlPath = Path.Combine(folder, name + ".in");
            long controlPos = File.Exists(controlPath) ? new FileInfo(controlPath).Length : 0;

            Log("start: " + string.Join(" ", args));
            Log("pid: " + Process.GetCurrentProcess().Id);

            string pipeArg = args.FirstOrDefault(a => a.StartsWith("pipe=", StringComparison.Ordinal));
            string pipeName = pipeArg != null ? pipeArg.Substring("pipe=".Length) : (name == "RpcStickyNotes" ? "RpcStickyNotesPipe" : null);

            StreamWriter writer = null;
            if (pipeName != null)
            {
                var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                try
                {
                    client.Connect(10000);
                }
                catch (Exception ex)
                {
                    Log("pipe connect failed: " + pipeName + ": " + ex.Message);
                    return Exit(1);
                }
                Log("connected: " + pipeName);
                writer = new StreamWriter(client, new UTF8Encoding(false));
                new Thread(() => ReadPipe(client)) { IsBackground = true }.Start();
            }

            var pending = new StringBuilder();
            while (true)
            {
                Thread.Sleep(100);
                try
                {
                    if (!File.Exists(controlPath))
                    {
                        continue;
                    }
                    using (var fs = new FileStream(controlPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        if (fs.Length < controlPos)
                        {
                            controlPos = 0;
                            pending.Clear();
                        }
                        fs.Seek(controlPos, SeekOrigin.Begin);
                        var buffer = new byte[fs.Length - controlPos];
                        int read = fs.Read(buffer, 0, buffer.Length);
                        controlPos += read;
                        pending.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    }
                }
                catch (Exception ex)
                {
                    Log("control file error: " + ex.Message);
                    continue;
                }

                string text = pending.ToString();
                int end = text.LastIndexOf('\n');
                if (end < 0)
                {
                    continue;
                }
                pending.Remove(0, end + 1);
                foreach (string raw in text.Substring(0, end).Split('\n'))
                {
                    string line = raw.TrimEnd('\r');
                    int code;
                    if (line.StartsWith("exit ", StringComparison.Ordinal) && int.TryParse(line.Substring(5).Trim(), out code))
                    {
                        return Exit(code);
                    }
                    if (writer == null)
                    {
                        Log("ignored (no pipe): " + line);
                        continue;
                    }
                    try
                    {
                        writer.WriteLine(line);
                        writer.Flush();
                        Log("sent: " + line);
                    }
                    catch (Exception ex)
                    {
                        Log("send failed: " + line + ": " + ex.Message);
                    }
                }
            }
        }

        private static void ReadPipe(NamedPipeClientStream client)
        {
            try
            {
                var reader = new StreamReader(client);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Log("received: " + line);
                }
                Log("pipe closed by host");
            }
            catch (Exception ex)
            {
                Log("pipe closed by host: " + ex.Message);
            }
            Exit(0);
        }

        private static int Exit(int code)
        {
            Log("exit: " + code);
            Environment.Exit(code);
            return code;
        }

        private static void Log(string line)
        {
            lock (logLock)
            {
                try
                {
                    using (var fs = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
                    {
                        sw.WriteLine(line);
                    }
                }
                catch (Exception)
                { }
            }
        }
    }
}
