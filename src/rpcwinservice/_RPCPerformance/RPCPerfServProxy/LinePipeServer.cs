/*
 * Runs a named pipe server on a background thread and exchanges newline-terminated text with the
 * client that connects. Outgoing lines are written as number|payload. Lines sent before a client
 * connects are buffered and flushed when the connection is made. Each non-blank incoming line
 * raises LineReceived on the pipe thread. When the client disconnects, reading fails or Close is
 * called, the instance is marked closed for good and Disconnected is raised at most once.
 * writeLock guards the stream, writer, buffer and disconnect flag that the pipe thread and callers
 * share.
 */
using CalvaBex.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace CalvaBex.Host
{
    public class LinePipeServer
    {
        /// <summary>
        /// Raised on the pipe thread for each non-blank line. Exceptions thrown by handlers are
        /// logged, and reading continues.
        /// </summary>
        public event Action<string> LineReceived;
        /// <summary>
        /// Raised at most once per instance, from Close or from the end of the pipe thread,
        /// whichever comes first.
        /// </summary>
        public event Action Disconnected;

        public LinePipeServer(string pipeName)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// Returns immediately. The pipe is created and awaited on a background thread, which does
        /// not keep the process alive.
        /// </summary>
        public void Start()
        {
            try
            {
                Thread pipeThread = new Thread(connectionPipe)
                {
                    IsBackground = true
                };
                pipeThread.Start();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in Start: " + ex.Message);
            }
        }

        public void WriteLine(int number, string payload)
        {
            try
            {
                string msg = number.ToString() + "|" + payload;
                lock (writeLock)
                {
                    if (isClosed)
                    {
                        return;
                    }

                    if (pipeWriter == null)
                    {
                        pendingLines.Add(msg);
                        return;
                    }

                    LogWriter.Info("Pipe " + pipeName + " msg sent = " + msg);
                    pipeWriter.WriteLine(msg);
                    pipeWriter.Flush();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in WriteLine: " + ex.Message);
            }
        }

        /// <summary>
        /// Marking the instance closed stops the pipe thread's loop. Raising here makes
        /// Disconnected fire even if no client ever connected.
        /// </summary>
        public void Close()
        {
            closeStream();
            raiseDisconnected();
        }

        /// <summary>
        /// Thread body. It creates the pipe through PipeServerFactory, blocks until a client
        /// connects, flushes buffered lines, then reads until the client goes away. Errors are
        /// logged only while the instance is not closed. Every exit path closes the stream and
        /// raises Disconnected.
        /// </summary>
        private void connectionPipe()
        {
            try
            {
                NamedPipeServerStream stream = PipeServerFactory.Create(pipeName);
                // Checking isClosed and publishing the stream under one lock means a Close that
                // ran before creation is honoured here, and a later Close finds the stream to
                // close.
                lock (writeLock)
                {
                    if (isClosed)
                    {
                        stream.Close();
                        return;
                    }
                    pipeServerStream = stream;
                }

                stream.WaitForConnection();
                LogWriter.Info("Pipe " + pipeName + " connected");

                // Pending lines are sent before reading starts, so they reach the client ahead of
                // anything written in response to its messages.
                processPendingLines(stream);
                readPipe(stream);
            }
            catch (Exception ex)
            {
                if (!isClosed)
                {
                    LogWriter.Error("Exception in connectionPipe: " + pipeName + ": " + ex.Message);
                }
            }

            // Reached after a normal disconnect too, so an instance cannot accept another client
            // once its client leaves.
            closeStream();
            raiseDisconnected();
        }

        /// <summary>
        /// Marks the instance closed and detaches the stream and writer under the lock, then closes
        /// the stream outside it. Buffered lines are discarded. A second call finds a null stream
        /// and only re-clears the fields.
        /// </summary>
        private void closeStream()
        {
            try
            {
                NamedPipeServerStream stream;
                lock (writeLock)
                {
                    isClosed = true;
                    stream = pipeServerStream;
                    pipeServerStream = null;
                    pipeWriter = null;
                    pendingLines.Clear();
                }

                if (stream != null)
                {
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in closeStream: " + ex.Message);
            }
        }

        /// <summary>
        /// The writer is created and the buffer flushed and cleared inside one lock, so WriteLine
        /// cannot append to the buffer or write between the flushed lines, and order is kept.
        /// </summary>
        private void processPendingLines(NamedPipeServerStream stream)
        {
            lock (writeLock)
            {
                if (isClosed)
                {
                    return;
                }

                pipeWriter = new StreamWriter(stream);
                foreach (string msg in pendingLines)
                {
                    LogWriter.Info("Pipe " + pipeName + " msg sent = " + msg);
                    pipeWriter.WriteLine(msg);
                }
                pipeWriter.Flush();
                pendingLines.Clear();
            }
        }

        /// <summary>
        /// ReadLine returns null when the client closes its end, which ends the loop. isClosed is
        /// checked only between lines, so a Close takes effect once a blocked ReadLine returns or
        /// fails.
        /// </summary>
        private void readPipe(NamedPipeServerStream stream)
        {
            var reader = new StreamReader(stream);

            while (!isClosed)
            {
                string sentence = reader.ReadLine();
                if (sentence == null)
                {
                    LogWriter.Info("Pipe " + pipeName + " disconnected");
                    break;
                }

                // Blank and whitespace-only lines are skipped without raising LineReceived.
                if (!string.IsNullOrWhiteSpace(sentence))
                {
                    try
                    {
                        LineReceived?.Invoke(sentence);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error("Exception in readPipe: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The flag is set under the lock, so if Close and the pipe thread race, only one of them
        /// invokes the handlers. The invocation happens outside the lock, so handlers may call back
        /// into this instance.
        /// </summary>
        private void raiseDisconnected()
        {
            lock (writeLock)
            {
                if (isDisconnectRaised)
                {
                    return;
                }
                isDisconnectRaised = true;
            }

            try
            {
                Disconnected?.Invoke();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in raiseDisconnected: " + ex.Message);
            }
        }

        private readonly string pipeName;
        private readonly object writeLock = new object();
        /// <summary>
        /// Lines written before a client connects; emptied when they are flushed and when the
        /// instance closes.
        /// </summary>
        private List<string> pendingLines = new List<string>();
        private NamedPipeServerStream pipeServerStream = null;
        private StreamWriter pipeWriter = null;
        /// <summary>
        /// Volatile because the pipe thread reads it in its read loop and catch block without
        /// taking writeLock.
        /// </summary>
        private volatile bool isClosed = false;
        /// <summary>
        /// Guarded by writeLock, and it makes Disconnected fire only once.
        /// </summary>
        private bool isDisconnectRaised = false;
    }
}
