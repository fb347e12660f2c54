using CalvaBex.Common;
using System;
using System.Diagnostics;
using System.IO;

namespace CalvaBex.Host
{
    /// <summary>
    /// Owns the one pipe to the access notifier app in the user session. The pipe and the app are
    /// created together on the first session start, and both are dropped when the app disconnects
    /// or the pipe is closed.
    /// </summary>
    public class AccessNotifierPipe
    {
        public event Action<string> PipeNotify;
        public event Action<string> WhiteboardPipeNotify;
        public event Action ChatPipeNotify;

        public void CloseIfAppRunning()
        {
            try
            {
                foreach (Process process in Process.GetProcessesByName(appName))
                {
                    LogWriter.Info("Closing the running access notifier process: " + process.Id);
                    process.Kill();
                    process.Close();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in CloseIfAppRunning: " + ex.Message);
            }
        }

        public void SetCurrentSessionId(int id)
        {
            lastActiveSessionId = id;
        }

        /// <summary>
        /// A session end (started false) never creates the pipe or launches the app. It is only
        /// written to a pipe that already exists. The server is captured under the lock, so the
        /// launch and the write run outside it.
        /// </summary>
        public void StartAndWritetoAccessPipe(Pipe pipe, bool started)
        {
            try
            {
                LinePipeServer server;
                bool startApp = false;
                lock (accessLock)
                {
                    if (pipeServer == null)
                    {
                        if (!started)
                        {
                            return;
                        }

                        pipeServer = new LinePipeServer(pipeName);
                        // Bound to this instance so its disconnect handler can tell whether it is
                        // still the current server.
                        LinePipeServer newServer = pipeServer;
                        newServer.LineReceived += ReadAccessPipe;
                        newServer.Disconnected += () => { onAccessPipeDisconnected(newServer); };
                        newServer.Start();
                        startApp = true;
                    }
                    server = pipeServer;
                }

                if (startApp)
                {
                    // Launched after Start, so the pipe named in the app's pipe= argument is
                    // already being served.
                    StartAccessNotifierApp();
                }

                // Payload is "viewerName|pipeName". The replies read in ReadAccessPipe use the
                // same "code|id" shape.
                server.WriteLine(started ? sessionStarted : sessionEnded, pipe.ViewerName + "|" + pipe.Name);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in StartAndWritetoAccessPipe: " + ex.Message);
            }
        }

        public void OnWhiteBoardClose()
        {
            // Read without the lock. When no notifier pipe exists, the whiteboard close is
            // dropped.
            LinePipeServer server = pipeServer;
            if (server != null)
            {
                server.WriteLine(whiteboardClosed, "0");
            }
        }

        public void CloseAccessPipe()
        {
            try
            {
                LinePipeServer server;
                lock (accessLock)
                {
                    server = pipeServer;
                    // Cleared under the lock before Close, so a concurrent start builds a new
                    // server rather than reusing the closing one.
                    pipeServer = null;
                }

                if (server != null)
                {
                    server.Close();
                    LogWriter.Info("Access notifier pipe closed");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in CloseAccessPipe: " + ex.Message);
            }
        }

        public void ClosePipe()
        {
            CloseApp();
            CloseAccessPipe();
        }

        public void CloseAllApps()
        {
            ClosePipe();
        }

        private void ReadAccessPipe(string message)
        {
            // Replies are "code|machineId". A message with no '|' gives an empty machine id, and
            // unknown codes are ignored.
            string[] parts = message.Split('|');
            string machineId = parts.Length > 1 ? parts[1] : string.Empty;
            if (parts[0] == "2001")
            {
                LogWriter.Info("Received 2001 from access notifier to end the session of: " + machineId);
                PipeNotify?.Invoke(machineId);
            }
            else if (parts[0] == "2002")
            {
                LogWriter.Info("Received 2002 from access notifier for whiteboard: " + machineId);
                WhiteboardPipeNotify?.Invoke(machineId);
            }
            else if (parts[0] == "2003")
            {
                LogWriter.Info("Received 2003 from access notifier for chat");
                ChatPipeNotify?.Invoke();
            }
        }

        private void onAccessPipeDisconnected(LinePipeServer server)
        {
            lock (accessLock)
            {
                // Only the current server resets the state. A late disconnect from a server that
                // has already been replaced changes nothing.
                if (pipeServer == server)
                {
                    LogWriter.Info("Access notifier app left the pipe");
                    pipeServer = null;
                    processId = 0;
                }
            }
        }

        private void StartAccessNotifierApp()
        {
            try
            {
                // Until SetCurrentSessionId has been called, the pipe stays open but no app is
                // launched.
                if (lastActiveSessionId != null)
                {
                    string path = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, appName + ".exe") + "\" pipe=" + pipeName;
                    LogWriter.Info("Command arguments for access notifier: " + path);
                    ProcessAsUser.LaunchInUserSession(path, (int)lastActiveSessionId, ref processId, 5, false);
                }
                else
                {
                    LogWriter.Info("Access notifier not started: no active session");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in StartAccessNotifierApp: " + ex.Message);
            }
        }

        private void CloseApp()
        {
            try
            {
                if (processId != 0)
                {
                    RpcAppChatFTUConnect.KillProcess(processId);
                    processId = 0;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in CloseApp: " + ex.Message);
            }
        }

        private const string appName = "RpcAccessNotifier";
        private const string pipeName = "RpcAccessNotifierPipe";
        private const int sessionStarted = 1001;
        private const int sessionEnded = 1002;
        private const int whiteboardClosed = 1003;

        private readonly object accessLock = new object();
        private LinePipeServer pipeServer = null;
        private int? lastActiveSessionId = null;
        private int processId;
    }
}
