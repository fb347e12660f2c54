using CalvaBex.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CalvaBex.Host
{
    /// <summary>
    /// Runs one permission prompt per machine id. Each prompt has its own pipe, named with the
    /// machine id, and its own thread.
    /// </summary>
    public class RequestPermissionUtil
    {
        public event Action<RequestPermissionPipe> RequestPermissionCompleted;

        public void SetCurrentSessionId(int id)
        {
            lastActiveSessionId = id;
        }

        public bool IsPermissionNeeded(HostAccessControlSettings settings)
        {
            return settings != null && settings.EnableRequestPermission;
        }

        public void StartPermissionApp(ReceiveMessageModel receiveData)
        {
            try
            {
                Dictionary<string, string> startParams = receiveData.getParams();
                string machineId = ReceiveMessageModel.GetStringParam(startParams, "machineId", "");
                string viewerName = ReceiveMessageModel.GetStringParam(startParams, "viewerName", "");

                // A new request for the same machine id cancels the pending one. The old flow then
                // sees it was replaced and raises no completion.
                StopPermissionflow(machineId);

                LinePipeServer server = new LinePipeServer(pipeNamePrefix + machineId);
                lock (permissionLock)
                {
                    // Registered before the thread starts, so a StopPermissionflow issued in
                    // between can find and close it.
                    pipeServers[machineId] = server;
                }

                Thread permissionThread = new Thread(() =>
                {
                    permissionFlow(server, receiveData, machineId, viewerName);
                })
                {
                    IsBackground = true
                };
                permissionThread.Start();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in StartPermissionApp: " + ex.Message);
            }
        }

        public void StopPermissionflow(string machineId)
        {
            try
            {
                LinePipeServer server;
                lock (permissionLock)
                {
                    if (!pipeServers.TryGetValue(machineId, out server))
                    {
                        return;
                    }
                    pipeServers.Remove(machineId);
                }

                LogWriter.Info("Permission request stopped for: " + machineId);
                server.Close();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in StopPermissionflow: " + ex.Message);
            }
        }

        private void permissionFlow(LinePipeServer server, ReceiveMessageModel receiveData, string machineId, string viewerName)
        {
            int processId = 0;
            try
            {
                // Reported unchanged when the app never answers.
                string permissionType = "0";
                ManualResetEvent answered = new ManualResetEvent(false);
                server.LineReceived += (line) =>
                {
                    // Keeps only the code before the first '|'. A later line overwrites it if it
                    // arrives before the wait ends.
                    permissionType = line.Split('|')[0];
                    answered.Set();
                };
                server.Disconnected += () => { answered.Set(); };
                server.Start();
                server.WriteLine((int)CalvaBexPerformanceCodecCommands.REQUESTPERMISSIONNEEDED1005, viewerName + "|" + machineId);
                processId = StartRequestPermissionApp(machineId);

                // Waits for an answer, a disconnect or expiry. A RequestExpiryTime of 45 gives
                // 45000 ms; 0 or an unset value gives 30 s.
                if (!answered.WaitOne(getRequestExpiryTime() * 1000))
                {
                    LogWriter.Info("Permission request expired for: " + machineId);
                }

                bool isStopped;
                lock (permissionLock)
                {
                    LinePipeServer current;
                    // If the entry is gone or belongs to a newer request, this flow only cleans up
                    // and raises no completion.
                    isStopped = !pipeServers.TryGetValue(machineId, out current) || current != server;
                    if (!isStopped)
                    {
                        pipeServers.Remove(machineId);
                    }
                }

                closeApp(processId);
                server.Close();
                answered.Close();

                if (!isStopped)
                {
                    LogWriter.Info("Permission request for: " + machineId + " completed with: " + permissionType);
                    RequestPermissionCompleted?.Invoke(new RequestPermissionPipe()
                    {
                        PermissionType = permissionType,
                        ReceiveMessageData = receiveData
                    });
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in permissionFlow: " + ex.Message);
            }
        }

        private int getRequestExpiryTime()
        {
            int expiryTime = 0;
            try
            {
                HostAccessControlSettings settings = StorageFactory.DefaultStorage.GetAccessControlSettings();
                if (settings != null)
                {
                    expiryTime = settings.RequestExpiryTime;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in getRequestExpiryTime: " + ex.Message);
            }
            // A value of zero or less, or settings that cannot be read, fall back to 30 seconds.
            return expiryTime > 0 ? expiryTime : defaultExpiryTime;
        }

        private int StartRequestPermissionApp(string machineId)
        {
            int processId = 0;
            try
            {
                // With no known session, no app is started, and the flow waits out the full
                // expiry.
                if (lastActiveSessionId != null)
                {
                    string path = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RpcRequestPermission.exe") + "\" pipe=" + pipeNamePrefix + machineId;
                    LogWriter.Info("Command arguments for request permission: " + path);
                    ProcessAsUser.LaunchInUserSession(path, (int)lastActiveSessionId, ref processId, 5, false);
                }
                else
                {
                    LogWriter.Info("Request permission app not started: no active session");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in StartRequestPermissionApp: " + ex.Message);
            }
            return processId;
        }

        private void closeApp(int processId)
        {
            try
            {
                if (processId != 0)
                {
                    RpcAppChatFTUConnect.KillProcess(processId);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Info("Exception in closeApp: " + ex.Message);
            }
        }

        private const string pipeNamePrefix = "RpcRequestPermissionPipe_";
        private const int defaultExpiryTime = 30;

        private readonly object permissionLock = new object();
        private Dictionary<string, LinePipeServer> pipeServers = new Dictionary<string, LinePipeServer>();
        private int? lastActiveSessionId = null;
    }
}
