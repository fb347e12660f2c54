using CalvaBex.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace CalvaBex.Host
{
    /// <summary>
    /// Tracks one codec process per machine id. Whoever removes an item from processItems under the
    /// lock decides whether its exit is reported, so OnProcessExit fires at most once per item.
    /// </summary>
    public class RpcAppConnect
    {
        public event Action<ProcessItem> OnProcessExit;
        public event Action<RpcAppStartParam> CodecStartNotify;

        /// <summary>
        /// The Global\ prefix makes these events visible across all sessions.
        /// </summary>
        private const string adminOkEventName = "Global\\HelpDeskPerformanceServiceUAC-SendAdmin-Ok";
        private const string adminCancelEventName = "Global\\HelpDeskPerformanceServiceUAC-SendAdmin-Cancel";

        private readonly Dictionary<string, ProcessItem> processItems = new Dictionary<string, ProcessItem>();
        private readonly object processLock = new object();

        private EventWaitHandle adminOkEvent;
        private EventWaitHandle adminCancelEvent;

        public bool startHostApp(RpcAppStartParam param, int? session)
        {
            try
            {
                string arguments = "pipe=RpcCodecPipe_" + param.MachineId;
                // Start parameters travel as Base64 of UTF-8 JSON so quotes and spaces survive the
                // command line. Only the pipe argument is logged.
                string cmdLine = "\"" + getCodecFilePath() + "\" " + arguments + " params=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(param)));

                LogWriter.Info("Command arguments for codec: " + arguments + ", session: " + session);

                int processId = 0;
                bool status = false;

                if (session.HasValue)
                {
                    status = ProcessAsUser.LaunchInSession(cmdLine, session.Value, out processId, 0x0005);
                }
                else
                {
                    status = ProcessAsUser.Launch(cmdLine, out processId, 0x0005);
                }

                // A process id of zero or less counts as a failed launch.
                if (!status || processId <= 0)
                {
                    LogWriter.Error("Error launching codec for machine id: " + param.MachineId);
                    return false;
                }

                ProcessItem item = new ProcessItem()
                {
                    StartParam = param,
                    SessionStarted = session,
                    ProcessId = processId
                };

                // Looked up before the item is stored. If this throws, the launch reports false
                // and no item is kept.
                Process process = Process.GetProcessById(processId);

                lock (processLock)
                {
                    // Replaces any item for the same machine id without killing its process. That
                    // old process's exit is then ignored because its item is no longer current.
                    processItems[param.MachineId] = item;
                }

                // The handler is attached before EnableRaisingEvents, so an exit right after
                // enabling is still handled.
                process.Exited += (sender, e) => OnCodecExited(item, process);
                process.EnableRaisingEvents = true;

                LogWriter.Info("Codec started for machine id: " + param.MachineId + ", process id: " + processId);

                CodecStartNotify?.Invoke(param);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in startHostApp: " + ex.Message);
            }
            return false;
        }

        private void OnCodecExited(ProcessItem item, Process process)
        {
            try
            {
                lock (processLock)
                {
                    ProcessItem current;
                    // The item was already taken by a close, terminate or restart, or replaced by
                    // a new launch. The exit is ignored so those paths' reporting stands.
                    if (!processItems.TryGetValue(item.StartParam.MachineId, out current) || current != item)
                    {
                        process.Close();
                        return;
                    }
                    processItems.Remove(item.StartParam.MachineId);
                }

                int exitCode = process.ExitCode;
                process.Close();

                // Only exit code 0 counts as a normal exit.
                item.IsNormalExit = exitCode == 0;
                LogWriter.Info("Codec exited for machine id: " + item.StartParam.MachineId + ", exit code: " + exitCode);

                OnProcessExit?.Invoke(item);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in OnCodecExited: " + ex.Message);
            }
        }

        public bool IsCodecFileExists()
        {
            return File.Exists(getCodecFilePath());
        }

        public void CloseApp(string id)
        {
            try
            {
                ProcessItem item = removeProcessItem(id);
                if (item == null)
                {
                    return;
                }

                LogWriter.Info("Closing codec for machine id: " + id);
                // A close on request is reported as a normal exit.
                item.IsNormalExit = true;
                RpcAppChatFTUConnect.KillProcess(item.ProcessId);

                OnProcessExit?.Invoke(item);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in CloseApp: " + ex.Message);
            }
        }

        public void CloseAllApps()
        {
            try
            {
                List<ProcessItem> items;
                lock (processLock)
                {
                    // Snapshot and clear under the lock, then kill outside it. No OnProcessExit is
                    // raised here, and later Exited events find no item.
                    items = processItems.Values.ToList();
                    processItems.Clear();
                }

                foreach (ProcessItem item in items)
                {
                    LogWriter.Info("Closing codec on exit for machine id: " + item.StartParam.MachineId);
                    RpcAppChatFTUConnect.KillProcess(item.ProcessId);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in CloseAllApps: " + ex.Message);
            }
        }

        public void CloseRpcAppsIfNotActiveSession(int session)
        {
            try
            {
                List<ProcessItem> items;
                lock (processLock)
                {
                    // Items launched with no session have a null SessionStarted, which never
                    // equals the active id, so they are closed too.
                    items = processItems.Values.Where(x => x.SessionStarted != session).ToList();
                    items.ForEach(x => processItems.Remove(x.StartParam.MachineId));
                }

                foreach (ProcessItem item in items)
                {
                    LogWriter.Info("Closing codec of session " + item.SessionStarted + " for machine id: " + item.StartParam.MachineId + ", active session: " + session);
                    // Reported as an abnormal exit.
                    item.IsNormalExit = false;
                    RpcAppChatFTUConnect.KillProcess(item.ProcessId);

                    OnProcessExit?.Invoke(item);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in CloseRpcAppsIfNotActiveSession: " + ex.Message);
            }
        }

        public void TerminateRpcAppProcess(string id)
        {
            try
            {
                ProcessItem item = removeProcessItem(id);
                if (item == null)
                {
                    return;
                }

                LogWriter.Info("Terminating codec for machine id: " + id);
                // Removed without raising OnProcessExit. The later Exited event finds no item.
                RpcAppChatFTUConnect.KillProcess(item.ProcessId);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in TerminateRpcAppProcess: " + ex.Message);
            }
        }

        public void RestartRpcAppInSession(string id, int session)
        {
            try
            {
                ProcessItem item = removeProcessItem(id);
                if (item == null)
                {
                    LogWriter.Info("No codec running to restart for machine id: " + id);
                    return;
                }

                LogWriter.Info("Restarting codec for machine id: " + id + " in session: " + session);
                RpcAppChatFTUConnect.KillProcess(item.ProcessId);

                // Relaunched with the same start parameters. If the launch fails, no item remains
                // for this id.
                startHostApp(item.StartParam, session);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in RestartRpcAppInSession: " + ex.Message);
            }
        }

        public void restartHost(string mode, int session)
        {
            try
            {
                string arg = "\"" + SystemUtils.GetRpcUtilityAppPath() + "\" C380E59A-4724-4107-9654-D7005E892675 restartMode=" + mode;
                int pId = 0;
                bool status = false;

                LogWriter.Info("Command arguments for restart host: " + arg);

                // A negative session launches the utility without a session id.
                if (session < 0)
                {
                    status = ProcessAsUser.Launch(arg, out pId, 0x0005);
                }
                else
                {
                    status = ProcessAsUser.LaunchInSession(arg, session, out pId, 0x0005);
                }

                if (status)
                {
                    LogWriter.Debug("Restart host utility started successfully.");
                }
                else
                {
                    LogWriter.Error("Error launching restart host utility.");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in restartHost: " + ex.Message);
            }
        }

        public void ProcessAdminCredentialsReceived(string credentials)
        {
            try
            {
                string userName = credentials ?? string.Empty;
                string password = string.Empty;

                // Input is "user|password", split at the first '|'. "admin|a|b" gives user "admin"
                // and password "a|b". With no '|', the password is empty.
                int separator = userName.IndexOf('|');
                if (separator >= 0)
                {
                    password = userName.Substring(separator + 1);
                    userName = userName.Substring(0, separator);
                }

                // A blank user name is never passed on for authentication.
                bool authenticated = !string.IsNullOrWhiteSpace(userName) && SystemUtils.AuthenticateWindowsCredentials(userName, password);
                LogWriter.Info("Admin credentials received for user: " + userName + ", authenticated: " + authenticated);

                // Created once and kept open. They are auto-reset, so each Set releases a single
                // waiter.
                if (adminOkEvent == null)
                {
                    bool createdNew = true;
                    adminOkEvent = new EventWaitHandle(false, EventResetMode.AutoReset, adminOkEventName, out createdNew);
                    adminCancelEvent = new EventWaitHandle(false, EventResetMode.AutoReset, adminCancelEventName, out createdNew);
                }

                if (authenticated)
                {
                    adminOkEvent.Set();
                }
                else
                {
                    adminCancelEvent.Set();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ProcessAdminCredentialsReceived: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a rule giving the World SID full control. If adding the rule fails, a security
        /// object without rules is still returned.
        /// </summary>
        public EventWaitHandleSecurity GetEventWaitHandleSecurity()
        {
            EventWaitHandleSecurity security = new EventWaitHandleSecurity();
            try
            {
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                security.AddAccessRule(new EventWaitHandleAccessRule(everyone, EventWaitHandleRights.FullControl, AccessControlType.Allow));
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in GetEventWaitHandleSecurity: " + ex.Message);
            }
            return security;
        }

        private ProcessItem removeProcessItem(string id)
        {
            lock (processLock)
            {
                ProcessItem item;
                // A null id returns null instead of reaching the dictionary lookup.
                if (id != null && processItems.TryGetValue(id, out item))
                {
                    processItems.Remove(id);
                    return item;
                }
            }
            return null;
        }

        private string getCodecFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RpcCodec.exe");
        }
    }
}
