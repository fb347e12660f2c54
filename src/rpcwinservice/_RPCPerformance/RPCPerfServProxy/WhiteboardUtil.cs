/*
 * Starts and stops a whiteboard overlay process in the user's session and reports when it exits.
 * StartStopWhiteboard toggles: with no tracked process it launches one, otherwise it closes the
 * tracked one. processId holds the tracked id and is cleared by the Exited handler, which also
 * raises WhiteboardClosed. SetCurrentSessionId must be called before launching.
 */
using CalvaBex.Common;
using System;
using System.Diagnostics;

namespace CalvaBex.Host
{
    public class WhiteboardUtil
    {
        private int processId;
        private string showToolBarFlag = "showToolbar=true";
        public Action WhiteboardClosed;
        private bool isStarting;
        private string parentId;

        private int? lastActiveSessionId = null;

        /// <summary>
        /// isStarting blocks a second start while a launch is in progress; a call made during that
        /// window does nothing.
        /// </summary>
        public void StartStopWhiteboard(string id)
        {
            if (processId == 0 && !isStarting)
            {
                parentId = id;
                isStarting = true;
                startScribblerOverlayApp();
            }
            else if (processId > 0)
            {
                CloseApp();
            }
        }

        public void startScribblerOverlayApp()
        {
            try
            {
                // If an overlay is already running but was not launched here, processId stays 0,
                // so nothing is tracked and a later call will try to start again.
                if (Process.GetProcessesByName("ScribblerOverlay").Length > 0)
                {
                    LogWriter.Info("Scribbler Overlay instance already exists");
                    return;
                }

                // The arguments are a fixed token, the toolbar flag and the parent id stored by
                // StartStopWhiteboard.
                string parameter = "94A509D0-DFA8-40C5-85D1-69BF2F468F77 " + showToolBarFlag + " ppid=" + parentId;
                string path = SystemUtils.GetScribblerOverlayFilepath() + " " + parameter;

                LogWriter.Info("Command arguments for whiteboard: " + path);

                // If no session id was set, casting the null value throws and the failure is only
                // logged.
                ProcessAsUser.LaunchInUserSession(path, (int)lastActiveSessionId, ref processId, 5, false);

                if (processId > 0)
                {
                    Process process = Process.GetProcessById(processId);

                    // Exited is raised only when EnableRaisingEvents is set, and that event is
                    // what resets processId.
                    process.EnableRaisingEvents = true;
                    process.Exited += OnWhiteboardExited;
                }

                LogWriter.Info("WhiteBoard exe started");
            }
            catch (Exception ex)
            {
                LogWriter.Info("Exception occured in ScribblerOverlayApp: " + ex.Message);
            }
            finally
            {
                isStarting = false;
            }
        }

        private void OnWhiteboardExited(object sender, EventArgs e)
        {
            processId = 0;
            WhiteboardClosed?.Invoke();
        }

        /// <summary>
        /// Asks the process to close its main window first and kills it only if that request could
        /// not be sent. processId is left for OnWhiteboardExited to clear.
        /// </summary>
        public void CloseApp()
        {
            try
            {
                if (processId != 0)
                {
                    Process process = Process.GetProcessById(processId);
                    if (!process.CloseMainWindow())
                    {
                        process.Kill();
                    }

                    process.Close();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Debug("Exception in exiting the access notifier process: " + ex.Message);
            }
        }

        public void SetCurrentSessionId(int id)
        {
            lastActiveSessionId = id;
        }
    }
}
