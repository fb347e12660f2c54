// Stand-in for WTSGetActiveConsoleSessionId: Linux has no Windows console session, so the console session
// is this process's own session id (0xFFFFFFFF, "no session", when it cannot be read).
using System;
using System.Diagnostics;

namespace CalvaBex.Common
{
    public static class WindowsSessionHelper
    {
        public static uint GetCurrentConsoleSessionId()
        {
            try
            {
                using (Process current = Process.GetCurrentProcess())
                {
                    return (uint)current.SessionId;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in GetCurrentConsoleSessionId: " + ex.Message);
            }
            return 0xFFFFFFFF;
        }
    }
}
