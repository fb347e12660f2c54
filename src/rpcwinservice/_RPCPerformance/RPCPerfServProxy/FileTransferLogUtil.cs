/*
 * Finds JSON file transfer logs for a given machine in a product folder under common application
 * data, parses them and raises FileTransferLogRead for each one. A subscriber that fails to
 * deliver a log can hand it back through AddtoQueue. A timer then re-raises queued logs every
 * minute for as long as their files exist. Only DeleteLogData removes a file from disk. failedLogs
 * is shared between callers and the timer thread, and it is touched only under queueLock.
 */
using CalvaBex.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CalvaBex.Host
{
    public class FileTransferLogUtil
    {
        /// <summary>
        /// Raised on the caller's thread from ProcessFileTransferLog and on a thread-pool thread
        /// from the retry timer, so handlers may run concurrently.
        /// </summary>
        public event Action<FileTransferLog> FileTransferLogRead;

        /// <summary>
        /// At 60000 ms, the first retry comes one minute after the first AddtoQueue and then
        /// repeats every minute.
        /// </summary>
        private const int RetryIntervalMilliseconds = 60000;

        /// <summary>
        /// Logs live in the FileTransferLog folder under CommonApplicationData and the product
        /// name. The path is fixed when the object is constructed.
        /// </summary>
        private string fileTransferLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), RpcAppDef.GetProductName(), "FileTransferLog");
        private readonly object queueLock = new object();
        /// <summary>
        /// Logs waiting for retry, at most one per file path. retryFailedLogs replaces the whole
        /// list, so it must be read and changed only under queueLock.
        /// </summary>
        private List<FileTransferLog> failedLogs = new List<FileTransferLog>();
        /// <summary>
        /// Created by the first AddtoQueue and only assigned while it is still null.
        /// </summary>
        private Timer retryTimer;

        /// <summary>
        /// Does nothing for a blank machine id or a missing folder. For each file that belongs to
        /// machineId and parses, any queued retry copy is dropped before the event fires, so the
        /// fresh read replaces a stale one. Unreadable files stay on disk and are tried again on
        /// the next call. An exception, including one thrown by a handler, ends the scan of the
        /// remaining files and is only logged.
        /// </summary>
        public void ProcessFileTransferLog(string machineId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(machineId) || !Directory.Exists(fileTransferLogPath))
                {
                    return;
                }

                foreach (string fileName in Directory.GetFiles(fileTransferLogPath))
                {
                    if (!isLogOfMachine(fileName, machineId))
                    {
                        continue;
                    }

                    FileTransferLog fileTransferLog = readLogData(fileName);
                    if (fileTransferLog != null)
                    {
                        removeFromQueue(fileName);
                        LogWriter.Info("File transfer log read: " + fileName);
                        FileTransferLogRead?.Invoke(fileTransferLog);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ProcessFileTransferLog: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing file is ignored, and a failed delete, such as a locked file, is only logged,
        /// so callers cannot tell whether the file is gone.
        /// </summary>
        public void DeleteLogData(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                    LogWriter.Info("File transfer log deleted: " + fileName);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in DeleteLogData: " + ex.Message);
            }
        }

        /// <summary>
        /// A log already queued under the same fileName is replaced, so repeated failures keep one
        /// entry per file. A null list or null element throws inside the try and is only logged.
        /// </summary>
        public void AddtoQueue(List<FileTransferLog> fileTransferLogs)
        {
            try
            {
                lock (queueLock)
                {
                    foreach (FileTransferLog fileTransferLog in fileTransferLogs)
                    {
                        failedLogs.RemoveAll(x => x.fileName == fileTransferLog.fileName);
                        failedLogs.Add(fileTransferLog);
                        LogWriter.Info("File transfer log queued for retry: " + fileTransferLog.fileName);
                    }

                    // The timer is started once and keeps firing even after the queue empties;
                    // later calls only add entries.
                    if (retryTimer == null)
                    {
                        retryTimer = new Timer(retryFailedLogs, null, RetryIntervalMilliseconds, RetryIntervalMilliseconds);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in AddtoQueue: " + ex.Message);
            }
        }

        /// <summary>
        /// Swaps the queue for an empty list under the lock, then raises events outside it.
        /// Handlers can therefore call AddtoQueue again without deadlock, and new failures wait for
        /// the next round. Entries whose file has been deleted in the meantime are dropped without
        /// notice. If a handler throws, the entries not yet raised in this round are not requeued.
        /// </summary>
        private void retryFailedLogs(object state)
        {
            try
            {
                List<FileTransferLog> retryLogs;
                lock (queueLock)
                {
                    retryLogs = failedLogs;
                    failedLogs = new List<FileTransferLog>();
                }

                foreach (FileTransferLog fileTransferLog in retryLogs)
                {
                    if (File.Exists(fileTransferLog.fileName))
                    {
                        LogWriter.Info("Retrying file transfer log: " + fileTransferLog.fileName);
                        FileTransferLogRead?.Invoke(fileTransferLog);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in retryFailedLogs: " + ex.Message);
            }
        }

        /// <summary>
        /// Called before a fresh read is raised, so the timer does not raise the same file again
        /// from an older queued copy.
        /// </summary>
        private void removeFromQueue(string fileName)
        {
            lock (queueLock)
            {
                failedLogs.RemoveAll(x => x.fileName == fileName);
            }
        }

        /// <summary>
        /// Accepts names that start with machineId, ignoring case, and then end or continue with a
        /// dot or an underscore. For machine AB, the names AB.json and AB_2.json match, but
        /// ABC.json does not.
        /// </summary>
        private bool isLogOfMachine(string fileName, string machineId)
        {
            string name = Path.GetFileName(fileName);
            if (!name.StartsWith(machineId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return name.Length == machineId.Length || name[machineId.Length] == '.' || name[machineId.Length] == '_';
        }

        /// <summary>
        /// Returns null after logging for empty or null JSON and for any read or parse error. The
        /// path is stored in fileName so the log can be matched in the retry queue.
        /// </summary>
        private FileTransferLog readLogData(string fileName)
        {
            try
            {
                FileTransferLog fileTransferLog = JsonConvert.DeserializeObject<FileTransferLog>(File.ReadAllText(fileName));
                if (fileTransferLog == null)
                {
                    LogWriter.Error("Empty file transfer log skipped: " + fileName);
                    return null;
                }

                fileTransferLog.fileName = fileName;
                return fileTransferLog;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in readLogData: " + ex.Message + " file: " + fileName);
            }

            return null;
        }
    }
}
