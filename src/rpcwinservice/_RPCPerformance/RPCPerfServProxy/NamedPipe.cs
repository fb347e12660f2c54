/*
 * Keeps the list of active pipes, one per machine id, and a line-based codec pipe server for each,
 * named with the RpcCodecPipe_ prefix. StartPipeServer registers a Pipe built from start
 * parameters and starts its server, replacing any earlier server of the same name. Incoming
 * number|payload lines update that Pipe's fields from JSON and set its codec connection status,
 * then raise PipeNotify. Callers send commands through WriteToPipe and remove entries with
 * ClosePipeServer. The three collections are shared across threads under pipeLock, while the live
 * Pipe objects are changed outside it.
 */
using CalvaBex.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaBex.Host
{
    public class NamedPipe
    {
        /// <summary>
        /// Raised on a codec pipe's thread after a valid message has been applied to the live Pipe.
        /// </summary>
        public event Action<Pipe> PipeNotify;

        /// <summary>
        /// Returns a copy of the list so callers can iterate while pipes change. The Pipe objects
        /// inside are the shared instances, not copies.
        /// </summary>
        public List<Pipe> Pipes
        {
            get
            {
                lock (pipeLock)
                {
                    return new List<Pipe>(pipes);
                }
            }
        }

        /// <summary>
        /// A missing or non-integer latency becomes 0, because TryParse sets 0 on failure. An
        /// existing pipe of the same name is replaced, and its remote print flag is reset from
        /// AppFeatures, or to false when AppFeatures is null.
        /// </summary>
        public void StartPipeServer(RpcAppStartParam param)
        {
            try
            {
                int latency = 0;
                int.TryParse(param.ProxyServerLatency, out latency);

                Pipe pipe = new Pipe()
                {
                    Name = param.MachineId,
                    FromMachineId = param.FromMachineId,
                    ToUserName = param.ToUserName,
                    ViewerName = param.ViewerName,
                    ViewerIP = param.ViewerIP,
                    HostName = param.MachineDescription,
                    HostIP = param.HostIP,
                    RemoteVersion = param.RemoteVersion,
                    RemoteOS = param.RemoteOS,
                    BrowserId = param.BrowserId,
                    ProxyServer = param.ProxyServerDomain,
                    Latency = latency
                };

                lock (pipeLock)
                {
                    pipes.RemoveAll(x => x.Name == pipe.Name);
                    pipes.Add(pipe);
                    remotePrintStatus[pipe.Name] = param.AppFeatures != null && param.AppFeatures.EnableRemotePrint;
                }

                // Started after pipeLock is released, because StartPipeThread takes the lock
                // itself.
                StartPipeThread(pipe);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in StartPipeServer: " + ex.Message);
            }
        }

        /// <summary>
        /// The handlers capture the name and this server instance, so onCodecDisconnected can tell
        /// a replaced server from the current one. The new server is registered before the old one
        /// is closed, so the old server's Disconnected finds a different server under the name and
        /// leaves the entry alone. The old server is closed before the new thread starts and
        /// creates its pipe under the same name.
        /// </summary>
        public void StartPipeThread(Pipe pipe)
        {
            try
            {
                string name = pipe.Name;
                LinePipeServer server = new LinePipeServer(pipeNamePrefix + name);
                server.LineReceived += (line) => { readCodecPipe(name, line); };
                server.Disconnected += () => { onCodecDisconnected(name, server); };

                LinePipeServer oldServer;
                lock (pipeLock)
                {
                    pipeServers.TryGetValue(name, out oldServer);
                    pipeServers[name] = server;
                }

                if (oldServer != null)
                {
                    oldServer.Close();
                }

                server.Start();
                LogWriter.Info("Codec pipe thread started: " + pipeNamePrefix + name);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in StartPipeThread: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the pipe, its server and its print flag under the lock, then closes the server
        /// outside it. The server's Disconnected handler then finds no entry and does nothing. Only
        /// pipe.Name is used, and an unknown name just logs.
        /// </summary>
        public void ClosePipeServer(Pipe pipe)
        {
            try
            {
                LinePipeServer server;
                lock (pipeLock)
                {
                    pipeServers.TryGetValue(pipe.Name, out server);
                    pipeServers.Remove(pipe.Name);
                    remotePrintStatus.Remove(pipe.Name);
                    pipes.RemoveAll(x => x.Name == pipe.Name);
                }

                if (server != null)
                {
                    server.Close();
                }
                LogWriter.Info("Codec pipe closed: " + pipeNamePrefix + pipe.Name);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ClosePipeServer: " + ex.Message);
            }
        }

        public bool Any()
        {
            lock (pipeLock)
            {
                return pipes.Count > 0;
            }
        }

        /// <summary>
        /// Matches by exact, case-sensitive name.
        /// </summary>
        public bool Any(string name)
        {
            lock (pipeLock)
            {
                return pipes.Any(x => x.Name == name);
            }
        }

        /// <summary>
        /// Returns the live Pipe object, or null when no pipe has that name.
        /// </summary>
        public Pipe GetPipeItem(string name)
        {
            lock (pipeLock)
            {
                return pipes.FirstOrDefault(x => x.Name == name);
            }
        }

        /// <summary>
        /// The command's numeric value becomes the line's number, and the line is buffered if the
        /// codec has not connected yet. Once a codec disconnects, its server is unregistered, so
        /// writes only log until StartPipeThread runs again.
        /// </summary>
        public void WriteToPipe(string name, CalvaBexPerformanceGeneralCommands command, string value)
        {
            try
            {
                LinePipeServer server;
                lock (pipeLock)
                {
                    pipeServers.TryGetValue(name, out server);
                }

                if (server != null)
                {
                    server.WriteLine((int)command, value);
                }
                else
                {
                    LogWriter.Info("WriteToPipe - no codec pipe for: " + name);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in WriteToPipe: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the id on whichever Pipe is registered under that name now, which may not be the
        /// instance passed in. Does nothing once the pipe is closed.
        /// </summary>
        public void SetLogSessionId(Pipe pipe, string id)
        {
            Pipe pipeItem = GetPipeItem(pipe.Name);
            if (pipeItem != null)
            {
                pipeItem.LogSessionId = id;
            }
        }

        /// <summary>
        /// Updates the flag for every registered pipe opened from fromMachineId. Pipes from other
        /// sources are untouched.
        /// </summary>
        public void SetRemotePrintStatus(bool enabled, string fromMachineId)
        {
            lock (pipeLock)
            {
                foreach (Pipe pipe in pipes.Where(x => x.FromMachineId == fromMachineId))
                {
                    remotePrintStatus[pipe.Name] = enabled;
                }
            }
        }

        /// <summary>
        /// True when at least one registered pipe has its flag set. A pipe with no entry counts as
        /// disabled.
        /// </summary>
        public bool AnyPrinterEnabled()
        {
            lock (pipeLock)
            {
                bool enabled;
                return pipes.Any(x => remotePrintStatus.TryGetValue(x.Name, out enabled) && enabled);
            }
        }

        /// <summary>
        /// Splits a line at the first bar. The number part must parse as an int, or the message is
        /// ignored. A line without a bar is treated as all number with an empty payload. For
        /// 2|{"ConnectionType":"x"}, the status is 2 and the JSON is merged into the Pipe with
        /// PopulateObject, which overwrites only the properties it names.
        /// </summary>
        private void readCodecPipe(string name, string message)
        {
            try
            {
                Pipe pipeItem = GetPipeItem(name);
                if (pipeItem == null)
                {
                    LogWriter.Info("Codec pipe message for a closed pipe: " + name);
                    return;
                }

                int separator = message.IndexOf('|');
                string number = separator < 0 ? message : message.Substring(0, separator);
                string payload = separator < 0 ? string.Empty : message.Substring(separator + 1);

                int status;
                if (!int.TryParse(number, out status))
                {
                    LogWriter.Info("Invalid codec pipe message from: " + name);
                    return;
                }

                LogWriter.Info("Codec pipe message " + status + " from: " + name);
                // Captured before the merge so that a change of connection type can be detected
                // below.
                string connectionType = pipeItem.ConnectionType;

                if (payload.TrimStart().StartsWith("{"))
                {
                    JsonConvert.PopulateObject(payload, pipeItem);
                }

                // Only a change from a non-blank earlier value sets the flag. The first value
                // received, or an unchanged one, leaves the flag as it is, and it is never cleared
                // here.
                if (!string.IsNullOrWhiteSpace(connectionType) && pipeItem.ConnectionType != connectionType)
                {
                    pipeItem.CanProceedWithConnectionTypeApi = true;
                }

                // The number is cast directly to CodecConnectionStatus, with no range check.
                pipeItem.CodecConnectionStatus = (CodecConnectionStatus)status;
                // Handlers run on the codec pipe thread, and an exception from them is caught and
                // logged below.
                PipeNotify?.Invoke(pipeItem);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in readCodecPipe: " + ex.Message);
            }
        }

        /// <summary>
        /// Unregisters the server only if it is still the one registered under the name, so a late
        /// disconnect from a replaced server cannot remove the server that replaced it. The Pipe
        /// entry stays in pipes, so Any and GetPipeItem still find it.
        /// </summary>
        private void onCodecDisconnected(string name, LinePipeServer server)
        {
            lock (pipeLock)
            {
                LinePipeServer current;
                if (pipeServers.TryGetValue(name, out current) && current == server)
                {
                    pipeServers.Remove(name);
                    LogWriter.Info("Codec disconnected from pipe: " + pipeNamePrefix + name);
                }
            }
        }

        /// <summary>
        /// Joined to the machine id, so machine M1 is served on the pipe RpcCodecPipe_M1.
        /// </summary>
        private const string pipeNamePrefix = "RpcCodecPipe_";
        private readonly object pipeLock = new object();
        private List<Pipe> pipes = new List<Pipe>();
        /// <summary>
        /// At most one server per pipe name; an entry is removed on close or when its codec
        /// disconnects.
        /// </summary>
        private Dictionary<string, LinePipeServer> pipeServers = new Dictionary<string, LinePipeServer>();
        /// <summary>
        /// Remote print flag per pipe name; a missing entry counts as false.
        /// </summary>
        private Dictionary<string, bool> remotePrintStatus = new Dictionary<string, bool>();
    }
}
