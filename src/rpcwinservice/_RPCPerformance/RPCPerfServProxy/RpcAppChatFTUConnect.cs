/*
 * Launches a helper executable from the service's base directory inside an interactive user
 * session and tracks each launched process by its reference id. SetCurrentSessionId must be called
 * before startApp, which otherwise refuses to launch. Starting first closes any process already
 * registered under the same reference id. It then passes the parameters on the command line as
 * Base64-encoded UTF-8 JSON and records the new process id in a dictionary guarded by processLock.
 * The Exited handler, closeApp and CloseAllApps all remove entries from that same dictionary under
 * the lock before doing any slow work.
 */
using CalvaBex.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace CalvaBex.Host
{
    public abstract class RpcAppChatFTUConnect
    {
        private readonly string appFileName;
        /// <summary>
        /// Maps each reference id to its launched process id, so there is at most one process per
        /// reference id. Every read or write happens under processLock.
        /// </summary>
        private readonly Dictionary<string, int> processIds = new Dictionary<string, int>();
        private readonly object processLock = new object();

        /// <summary>
        /// This stays null until SetCurrentSessionId is called, and startApp launches into this
        /// session every time.
        /// </summary>
        private int? lastActiveSessionId = null;

        protected RpcAppChatFTUConnect(string appFileName)
        {
            this.appFileName = appFileName;
        }

        protected bool startApp(RpcAppChatFTUStartParam param)
        {
            try
            {
                if (lastActiveSessionId == null)
                {
                    LogWriter.Info("No active session to start " + appFileName);
                    return false;
                }

                // A launch replaces a process rather than adding a second one: any earlier process
                // for the same reference id is unregistered and killed first.
                closeApp(param.ReferenceID);

                // For example, the parameter object becomes JSON, then UTF-8 bytes, then Base64.
                // The command line is therefore the quoted full path followed by params=<Base64
                // text>, and that text contains no spaces or quotes.
                string cmdLine = "\"" + getAppFilePath() + "\" params=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(param)));
                LogWriter.Info("Starting " + appFileName + " for reference id: " + param.ReferenceID + ", session: " + lastActiveSessionId);

                int processId = 0;
                ProcessAsUser.LaunchInUserSession(cmdLine, (int)lastActiveSessionId, ref processId, 5, false);

                // A non-positive id means no process was produced. This counts as failure, and
                // nothing is registered.
                if (processId <= 0)
                {
                    LogWriter.Error("Error launching " + appFileName + " for reference id: " + param.ReferenceID);
                    return false;
                }

                // This throws if the process has already exited before the lookup. The catch then
                // logs the error and returns false without registering the process.
                Process process = Process.GetProcessById(processId);

                lock (processLock)
                {
                    processIds[param.ReferenceID] = processId;
                }

                // The handler captures this launch's processId, so when a replaced process exits
                // late it cannot remove the newer entry.
                process.Exited += (sender, e) => OnAppExited(param.ReferenceID, processId, process);
                process.EnableRaisingEvents = true;

                LogWriter.Info(appFileName + " started for reference id: " + param.ReferenceID + ", process id: " + processId);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in startApp: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Removes the entry only if it still points to this process id. For example, if r1 was
        /// relaunched as 200, the exit of the old process 100 leaves r1→200 in place.
        /// </summary>
        private void OnAppExited(string referenceId, int processId, Process process)
        {
            try
            {
                lock (processLock)
                {
                    int current;
                    if (processIds.TryGetValue(referenceId, out current) && current == processId)
                    {
                        processIds.Remove(referenceId);
                    }
                }
                // Releases the Process handle that has been held since startApp.
                process.Close();
                LogWriter.Info(appFileName + " exited for reference id: " + referenceId);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in OnAppExited: " + ex.Message);
            }
        }

        protected bool isAppExists()
        {
            return File.Exists(getAppFilePath());
        }

        /// <summary>
        /// A null or unknown reference id does nothing. The entry is removed under the lock, but
        /// the kill runs outside it, so a kill that waits up to five seconds does not block other
        /// callers.
        /// </summary>
        protected void closeApp(string referenceId)
        {
            try
            {
                int processId;
                lock (processLock)
                {
                    if (referenceId == null || !processIds.TryGetValue(referenceId, out processId))
                    {
                        return;
                    }
                    processIds.Remove(referenceId);
                }

                LogWriter.Info("Closing " + appFileName + " for reference id: " + referenceId);
                KillProcess(processId);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in closeApp: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes a copy of the map and clears it under the lock, then kills each process outside
        /// the lock. The logged count is the number of entries taken, whether or not each kill
        /// succeeded.
        /// </summary>
        public void CloseAllApps()
        {
            try
            {
                List<int> ids;
                lock (processLock)
                {
                    ids = processIds.Values.ToList();
                    processIds.Clear();
                }

                foreach (int processId in ids)
                {
                    KillProcess(processId);
                }
                LogWriter.Info("Closed all " + appFileName + " instances: " + ids.Count);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in CloseAllApps: " + ex.Message);
            }
        }

        /// <summary>
        /// This only stores the id for later launches; processes that are already running are not
        /// touched.
        /// </summary>
        public void SetCurrentSessionId(int id)
        {
            lastActiveSessionId = id;
        }

        /// <summary>
        /// Any error, such as an id that no longer exists, is logged and swallowed. After Kill it
        /// waits up to 5000 ms for the process to exit.
        /// </summary>
        public static void KillProcess(int processId)
        {
            try
            {
                Process process = Process.GetProcessById(processId);
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                process.Close();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in KillProcess: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the executable next to the service's own binaries, so isAppExists checks the
        /// same file that startApp launches.
        /// </summary>
        private string getAppFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, appFileName);
        }
    }
}
