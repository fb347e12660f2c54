// Stand-in for the Windows session API (WTSGetActiveConsoleSessionId, WTSQueryUserToken, CreateProcessAsUser):
// Linux has no Windows sessions, so every launch starts the command line's program with its arguments in this
// session (Process.Start, UseShellExecute = false; Mono runs a managed .exe itself) and gives back its pid.
// The session is only logged; the show-window and wait arguments are not used.
using System;
using System.Diagnostics;
using System.IO;

namespace CalvaBex.Common
{
    public static class ProcessAsUser
    {
        public static int GetActiveWinLogonSessionId()
        {
            return (int)WindowsSessionHelper.GetCurrentConsoleSessionId();
        }

        public static bool Launch(string cmdLine, out int processId, int show)
        {
            processId = 0;
            return Start(cmdLine, -1, ref processId);
        }

        public static bool LaunchInSession(string cmdLine, int sessionId, out int processId, int show)
        {
            processId = 0;
            return Start(cmdLine, sessionId, ref processId);
        }

        public static bool LaunchInUserSession(string cmdLine, int sessionId, ref int processId, int show, bool wait)
        {
            return Start(cmdLine, sessionId, ref processId);
        }

        private static bool Start(string cmdLine, int sessionId, ref int processId)
        {
            try
            {
                string program;
                string arguments;
                SplitCommandLine(cmdLine, out program, out arguments);
                LogWriter.Info("Launching in session " + sessionId + ": " + program);

                ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments)
                {
                    UseShellExecute = false
                };
                Process process = Process.Start(startInfo);
                processId = process.Id;
                LogWriter.Info("Launched process id " + processId + ": " + program);
                return true;
            }
            catch (Exception ex)
            {
                processId = 0;
                LogWriter.Error("Exception in ProcessAsUser Launch: " + ex.Message);
            }
            return false;
        }

        private static void SplitCommandLine(string cmdLine, out string program, out string arguments)
        {
            string line = (cmdLine ?? string.Empty).Trim();
            if (line.StartsWith("\""))
            {
                int end = line.IndexOf('"', 1);
                if (end < 0)
                {
                    end = line.Length;
                }
                program = line.Substring(1, end - 1);
                arguments = end < line.Length ? line.Substring(end + 1).Trim() : string.Empty;
                return;
            }

            // Like CreateProcess: an unquoted program path may contain spaces, the shortest existing one wins.
            int space = line.IndexOf(' ');
            while (space > 0)
            {
                // Unlike CreateProcess, which adds .exe to a candidate name that has no extension,
                // this check tests each prefix ending at a space exactly as written.
                if (File.Exists(line.Substring(0, space)))
                {
                    break;
                }
                space = line.IndexOf(' ', space + 1);
            }
            if (space < 0 && !File.Exists(line))
            {
                space = line.IndexOf(' ');
            }

            program = space < 0 ? line : line.Substring(0, space);
            arguments = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
        }
    }
}
