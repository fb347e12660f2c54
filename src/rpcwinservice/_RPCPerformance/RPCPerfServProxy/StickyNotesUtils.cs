/*
 * Sends viewer add, remove and disable notices over a named pipe to a separate sticky-notes helper
 * process. The first Add starts a background thread that creates the pipe server and waits for a
 * client, then launches the helper in the last recorded user session. Messages written before the
 * client connects are queued and replayed once it does. The same thread then reads lines until the
 * client disconnects or sends code 1001, and CloseStickyNotePipe then discards the stream and
 * queue so the next Add starts over.
 */
using CalvaBex.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;

namespace CalvaBex.Host
{
    public class StickyNotesUtils
    {
        /// <summary>
        /// These numeric values are written as the first field of each pipe line.
        /// </summary>
        public enum StickyNotesViewStatus
        {
            Add = 1001,
            Remove = 1002,
            Disable = 1003
        }

        /// <summary>
        /// With no pipe, Remove and Disable are dropped because no helper is running to update.
        /// isPipeInitializing stops a second Add from starting another server while the first is
        /// still waiting for a connection.
        /// </summary>
        public void StartAndWritetoStickyNotesPipe(Pipe pipe, StickyNotesViewStatus status)
        {
            try
            {
                if (pipeServerStream == null)
                {
                    if (status == StickyNotesViewStatus.Remove || status == StickyNotesViewStatus.Disable)
                    {
                        return;
                    }
                }

                if (pipeServerStream == null && !isPipeInitializing)
                {
                    isPipeInitializing = true;
                    StartStickyNotesPipeServer("RpcStickyNotesPipe");
                    StartStickyNoteApp();
                }

                // The server thread has only just started, so this first message is normally
                // queued and later replayed by processPendingStickyNotePipes.
                WritetoStickyNotesPipe(pipe, status);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception occurred while StartAndWritetoStickyNotesPipe" + ex.Message);
            }
        }

        private void StartStickyNotesPipeServer(string pipeName)
        {
            try
            {
                Thread pipeThread = new Thread(() =>
                {
                    connectionPipe(pipeName);
                })
                {
                    IsBackground = true
                };
                pipeThread.Start();
            }
            catch (Exception ex)
            {
                LogWriter.Info("Got exception on StartStickyNotesPipeServer" + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the background thread and blocks in WaitForConnection until the helper connects.
        /// If creating or connecting fails, CloseStickyNotePipe resets all state so a later Add can
        /// try again.
        /// </summary>
        private void connectionPipe(string pipeName)
        {
            try
            {
                try
                {
                    IsPipeThreadExit = false;
                    pipeServerStream = PipeServerFactory.Create(pipeName);
                    pipeServerStream.WaitForConnection();
                }
                catch (Exception ex)
                {
                    LogWriter.Info("Exception occurred at sticky notes connectionPipe" + ex.Message);
                    CloseStickyNotePipe();
                    return;
                }

                // Queued messages must go out before the read loop starts, because readPipe does
                // not return until the pipe closes.
                processPendingStickyNotePipes();
                readPipe();
            }
            catch (Exception)
            { }
        }

        private void processPendingStickyNotePipes()
        {
            try
            {
                if (pipeServerStream != null && pipeServerStream.IsConnected)
                {
                    // Iterates over a copy so writes that add to the list don't disturb the loop;
                    // the 10 ms pause spaces out consecutive lines.
                    foreach (var item in stickyPipesPending.ToList())
                    {
                        WritetoStickyNotesPipe(item.Item2, item.Item1);
                        Thread.Sleep(10);
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// A null line means the client closed its end; CloseStickyNotePipe then sets
        /// IsPipeThreadExit and the loop ends. Blank lines are skipped after a short sleep.
        /// </summary>
        private void readPipe()
        {
            try
            {
                var reader = new StreamReader(pipeServerStream);

                while (!IsPipeThreadExit)
                {
                    string sentence = reader.ReadLine();
                    if (sentence == null)
                    {
                        CloseStickyNotePipe();
                    }
                    else if (!string.IsNullOrWhiteSpace(sentence))
                    {
                        ReadStickyNotePipe(sentence);
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Info("Exception in sticky note read pipe." + ex.Message);
            }
        }

        /// <summary>
        /// Messages are '|'-separated. Only a first field of "1001" is acted on, and it closes the
        /// pipe; all other messages are ignored.
        /// </summary>
        private void ReadStickyNotePipe(string message)
        {
            string[] parts = message.Split('|');
            if (parts[0] == "1001")
            {
                LogWriter.Info("Recieved 1001 on closing Sticky notes app");
                CloseStickyNotePipe();
            }
        }

        private void WritetoStickyNotesPipe(Pipe pipe, StickyNotesViewStatus status)
        {
            try
            {
                if (pipeServerStream != null && pipeServerStream.IsConnected)
                {
                    // Line format is status|viewer|pipe name; for example, an Add for viewer A on
                    // pipe P becomes "1001|A|P".
                    WritePipeStream((int)status, pipe.ViewerName + "|" + pipe.Name);
                }
                else
                {
                    stickyPipesPending.Add(new Tuple<StickyNotesViewStatus, Pipe>(status, pipe));
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception occurred while writing to sticky notes pipe" + ex.Message);
            }
        }

        private void WritePipeStream(int status, string msgPipe)
        {
            try
            {
                if (pipeServerStream != null && pipeServerStream.IsConnected)
                {
                    string msg = status.ToString() + "|" + msgPipe;
                    LogWriter.Info(" Sticky note msg sent =" + msg);
                    // A new writer is created for each message and flushed so the line reaches the
                    // client at once. It is not disposed, because disposing a StreamWriter also
                    // closes the underlying pipe stream.
                    var writer = new StreamWriter(pipeServerStream);
                    writer.WriteLine(msg);
                    writer.Flush();
                }
            }
            catch (Exception)
            { }
        }

        private void StartStickyNoteApp()
        {
            try
            {
                // Without a session id from SetCurrentSessionId the helper is not launched, and
                // the pipe thread keeps waiting for a client.
                if (lastActiveSessionId != null)
                {
                    string parameter = "launchId=00B59FB0-1D07-4EA1-A744-42EAF251F94A";
                    string path = SystemUtils.GetRpcStickyNotesFilepath() + " " + parameter;
                    LogWriter.Info("Command arguments for sticky notes: " + path);
                    ProcessAsUser.LaunchInUserSession(path, (int)lastActiveSessionId, ref processId, 5, false);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Info("Exception on starting sticky note app" + ex.Message);
            }
        }

        public bool IsStickyNoteExists()
        {
            return File.Exists(SystemUtils.GetRpcStickyNotesFilepath());
        }

        public bool IsStickyNoteRunning()
        {
            try
            {
                // Matches by process name only, so any running process with that name counts.
                if (Process.GetProcessesByName("RpcStickyNotes").Any())
                {
                    return true;
                }
            }
            catch (Exception)
            { }

            return false;
        }

        public void SetCurrentSessionId(int id)
        {
            lastActiveSessionId = id;
        }

        /// <summary>
        /// Resets all pipe state so the next Add recreates the server; replacing the queue drops
        /// any messages not yet delivered.
        /// </summary>
        public void CloseStickyNotePipe()
        {
            IsPipeThreadExit = true;
            stickyPipesPending = new List<Tuple<StickyNotesViewStatus, Pipe>>();
            isPipeInitializing = false;
            if (pipeServerStream != null)
            {
                pipeServerStream.Close();
                pipeServerStream = null;
            }
        }

        private bool IsPipeThreadExit = false;
        private List<Tuple<StickyNotesViewStatus, Pipe>> stickyPipesPending = new List<Tuple<StickyNotesViewStatus, Pipe>>();

        private int? lastActiveSessionId = null;
        private int processId;

        private NamedPipeServerStream pipeServerStream = null;
        private bool isPipeInitializing = false;
    }
}
