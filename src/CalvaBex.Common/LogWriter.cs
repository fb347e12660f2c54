/*
 * Appends timestamped, level-tagged lines to one log file under the common application data
 * folder. A single lock serialises writes across threads so lines don't interleave. Logging never
 * throws: any failure, such as a locked file or a denied permission, is swallowed and that line is
 * lost.
 */
using System;
using System.IO;

namespace CalvaBex.Common
{
    public static class LogWriter
    {
        private static readonly object logLock = new object();
        /// <summary>
        /// Resolved once at type load, typically to ProgramData\CalvaBex\Logs on Windows.
        /// </summary>
        private static readonly string logFolder = RpcAppDef.GetDataPath("Logs");
        private static readonly string logFile = Path.Combine(logFolder, "RPCPerfServProxy.log");

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warning(string message)
        {
            Write("WARNING", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            try
            {
                // Local time with milliseconds, then the level in brackets, then the message and a
                // newline.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine;
                lock (logLock)
                {
                    // Created on every write, so a deleted folder doesn't stop logging.
                    Directory.CreateDirectory(logFolder);
                    File.AppendAllText(logFile, line);
                }
            }
            catch (Exception)
            { }
        }
    }
}
