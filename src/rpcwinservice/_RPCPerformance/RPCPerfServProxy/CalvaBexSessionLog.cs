using CalvaBex.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CalvaBex.Host
{
    /// <summary>
    /// Keeps one JSON file per pipe name under the common application data folder. A timer hands
    /// every stored entry to StartEndApiCallNotify every 5 seconds.
    /// </summary>
    public class CalvaBexSessionLog
    {
        public event Action<Pipe, string> StartEndApiCallNotify;

        private const int CheckIntervalMilliseconds = 5000;
        private const int MaxAccessLogAgeDays = 7;
        private const int ApiCallTimeoutSeconds = 60;

        private string accessLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), RpcAppDef.GetProductName(), "AccessLog");
        private readonly object accessLogLock = new object();
        private Dictionary<string, DateTime> apiCallsInProgress = new Dictionary<string, DateTime>();
        private Timer checkTimer;
        private bool isNetworkAvailable = true;
        private bool isChecking;
        private bool isDisposed;

        public void SaveAccessLogData(Pipe pipe, string name)
        {
            try
            {
                lock (accessLogLock)
                {
                    Directory.CreateDirectory(accessLogPath);
                    string fileName = getAccessLogFileName(name);

                    // Keeps the stored log session id when the incoming pipe has none and the
                    // start time matches, so an overwrite does not lose it. The pipe is copied so
                    // the caller's object is left unchanged.
                    Pipe stored = File.Exists(fileName) ? readPipe(fileName) : null;
                    if (stored != null && string.IsNullOrWhiteSpace(pipe.LogSessionId) && !string.IsNullOrWhiteSpace(stored.LogSessionId) && stored.StartTime == pipe.StartTime)
                    {
                        pipe = copyPipe(pipe);
                        pipe.LogSessionId = stored.LogSessionId;
                    }
                    // Once the flag is stored as false for a connection type, an incoming true
                    // cannot turn it back on. Only a different connection type writes true again.
                    if (stored != null && pipe.CanProceedWithConnectionTypeApi && !stored.CanProceedWithConnectionTypeApi && stored.ConnectionType == pipe.ConnectionType)
                    {
                        pipe = copyPipe(pipe);
                        pipe.CanProceedWithConnectionTypeApi = false;
                    }

                    File.WriteAllText(fileName, JsonConvert.SerializeObject(pipe));
                }

                LogWriter.Debug("Access log saved for " + name + " start time: " + pipe.StartTime + " end time: " + pipe.EndTime);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in SaveAccessLogData: " + ex.Message);
            }
        }

        public void DeleteAccessLogData(string fileName)
        {
            try
            {
                lock (accessLogLock)
                {
                    // The in-progress entry is keyed by the file name without its extension, which
                    // matches the pipe name used by getAccessLogFileName.
                    apiCallsInProgress.Remove(Path.GetFileNameWithoutExtension(fileName));
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                        LogWriter.Info("Access log deleted: " + fileName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in DeleteAccessLogData: " + ex.Message);
            }
        }

        public void DeleteOldAccessLog()
        {
            try
            {
                if (!Directory.Exists(accessLogPath))
                {
                    return;
                }

                lock (accessLogLock)
                {
                    foreach (string fileName in Directory.GetFiles(accessLogPath))
                    {
                        // Age comes from the last write time, so every save or progress mark
                        // resets it. A file written 8 days ago is deleted; one written 6 days ago
                        // is kept.
                        if ((DateTime.Now - File.GetLastWriteTime(fileName)).TotalDays > MaxAccessLogAgeDays)
                        {
                            File.Delete(fileName);
                            LogWriter.Info("Old access log deleted: " + fileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in DeleteOldAccessLog: " + ex.Message);
            }
        }

        public void StartAccessLogChecking()
        {
            try
            {
                if (checkTimer == null)
                {
                    LogWriter.Info("Access log checking started");
                    // The first tick comes after 5 s and later ticks every 5 s. Repeated calls do
                    // not add a second timer.
                    checkTimer = new Timer(checkAccessLog, null, CheckIntervalMilliseconds, CheckIntervalMilliseconds);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in StartAccessLogChecking: " + ex.Message);
            }
        }

        private void checkAccessLog(object state)
        {
            // Skips a tick while the previous pass is still running, for example when notify
            // handlers are slow.
            if (isChecking || isDisposed || !isNetworkAvailable)
            {
                return;
            }

            isChecking = true;
            try
            {
                if (!Directory.Exists(accessLogPath))
                {
                    return;
                }

                foreach (string fileName in Directory.GetFiles(accessLogPath, "*.json"))
                {
                    // Checked for each file, so disposal or loss of the network stops a pass
                    // partway through.
                    if (isDisposed || !isNetworkAvailable)
                    {
                        break;
                    }

                    Pipe pipe = readAccessLog(fileName);
                    if (pipe != null)
                    {
                        StartEndApiCallNotify?.Invoke(pipe, fileName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in checkAccessLog: " + ex.Message);
            }
            finally
            {
                isChecking = false;
            }
        }

        private Pipe readAccessLog(string fileName)
        {
            try
            {
                lock (accessLogLock)
                {
                    if (!File.Exists(fileName))
                    {
                        return null;
                    }

                    string name = Path.GetFileNameWithoutExtension(fileName);
                    Pipe pipe = readPipe(fileName);
                    // Content that cannot be deserialized is deleted rather than failing again on
                    // every tick.
                    if (pipe == null)
                    {
                        LogWriter.Error("Unreadable access log deleted: " + fileName);
                        File.Delete(fileName);
                        return null;
                    }

                    // Entries stored without a Name take it from the file name.
                    if (string.IsNullOrWhiteSpace(pipe.Name))
                    {
                        pipe.Name = name;
                    }

                    // The in-progress state is kept only in memory, so after a restart every entry
                    // reads as not in progress.
                    pipe.ApiCallInProgress = isApiCallInProgress(name);
                    return pipe;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in readAccessLog: " + ex.Message);
            }

            return null;
        }

        public void MarkApiCallProgress(Pipe pipe, bool inProgress)
        {
            try
            {
                pipe.ApiCallInProgress = inProgress;
                lock (accessLogLock)
                {
                    if (inProgress)
                    {
                        // The timestamp lets isApiCallInProgress expire the mark after 60 s, so a
                        // call that never reports back cannot hold the entry forever.
                        apiCallsInProgress[pipe.Name] = DateTime.Now;
                    }
                    else
                    {
                        apiCallsInProgress.Remove(pipe.Name);
                    }

                    string fileName = getAccessLogFileName(pipe.Name);
                    // The in-memory mark is set even when there is no file. Only an existing file
                    // is rewritten.
                    if (!File.Exists(fileName))
                    {
                        return;
                    }

                    // If the stored file cannot be read, a copy of the caller's pipe is written in
                    // its place.
                    Pipe stored = readPipe(fileName) ?? copyPipe(pipe);
                    stored.ApiCallInProgress = inProgress;
                    if (!string.IsNullOrWhiteSpace(pipe.LogSessionId) && stored.StartTime == pipe.StartTime)
                    {
                        stored.LogSessionId = pipe.LogSessionId;
                    }

                    // Same one-way rule as SaveAccessLogData: the flag is only ever turned off
                    // here, never on.
                    if (!pipe.CanProceedWithConnectionTypeApi && stored.ConnectionType == pipe.ConnectionType)
                    {
                        stored.CanProceedWithConnectionTypeApi = false;
                    }

                    File.WriteAllText(fileName, JsonConvert.SerializeObject(stored));
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in MarkApiCallProgress: " + ex.Message);
            }
        }

        public bool IsConnectionTypeChanged(Pipe pipe)
        {
            // True only when the connection type API may proceed and a log session id is already
            // known.
            return pipe.CanProceedWithConnectionTypeApi && !string.IsNullOrWhiteSpace(pipe.LogSessionId);
        }

        public void NetworkAvailabilityChanged(bool isNetworkAvailable)
        {
            LogWriter.Info("Access log checking, network available: " + isNetworkAvailable);
            this.isNetworkAvailable = isNetworkAvailable;
        }

        public void Dispose()
        {
            try
            {
                isDisposed = true;
                if (checkTimer != null)
                {
                    checkTimer.Dispose();
                    checkTimer = null;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in Dispose: " + ex.Message);
            }
        }

        private bool isApiCallInProgress(string name)
        {
            DateTime startedAt;
            if (apiCallsInProgress.TryGetValue(name, out startedAt))
            {
                // A mark set 59 s ago still counts as in progress. At 60 s it expires and is
                // removed.
                if ((DateTime.Now - startedAt).TotalSeconds < ApiCallTimeoutSeconds)
                {
                    return true;
                }

                apiCallsInProgress.Remove(name);
            }

            return false;
        }

        private string getAccessLogFileName(string name)
        {
            // GetFileName keeps only the last path segment of the name, so the file is placed
            // directly in accessLogPath.
            return Path.Combine(accessLogPath, Path.GetFileName(name) + ".json");
        }

        private Pipe readPipe(string fileName)
        {
            try
            {
                return JsonConvert.DeserializeObject<Pipe>(File.ReadAllText(fileName));
            }
            catch (JsonException ex)
            {
                LogWriter.Error("Exception in readPipe: " + ex.Message);
            }

            return null;
        }

        private Pipe copyPipe(Pipe pipe)
        {
            // Deep copy by a JSON round trip. Only serialized properties carry over.
            return JsonConvert.DeserializeObject<Pipe>(JsonConvert.SerializeObject(pipe));
        }
    }
}
