/*
 * Wraps one client WebSocket with connecting, serialized sends, whole-message receives and a
 * time-limited close handshake. Send and the reply to a server-initiated close share sendLock, so
 * only one outgoing message is written at a time. ClientWebSocket allows a single pending receive,
 * and Receive takes no lock, so callers should keep to one receive loop. One shared
 * CancellationTokenSource cancels connects, sends and receives together. Once cancelled, it must
 * be replaced with ClearCancellationToken before ConnectAsync can succeed again. Binary frames are
 * decoded as gzip-compressed text, and ping messages refresh LastPingTime.
 */
using CalvaBex.Common;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaBex.WebSockets
{
    public class WebSocketManager
    {
        /// <summary>
        /// Chunk size for each ReceiveAsync call. Larger messages are built up from several chunks.
        /// </summary>
        private const int ReceiveBufferSize = 8192;
        private const int SendTimeoutSeconds = 30;
        private const int CloseTimeoutSeconds = 5;

        private ClientWebSocket webSocket;
        /// <summary>
        /// Shared by every operation, and replaced rather than reset by ClearCancellationToken.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Admits one sender at a time, because ClientWebSocket permits only one pending send.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set by CloseAsync so that Receive doesn't answer a close this side started. It is
        /// volatile because the receive loop reads it from another thread.
        /// </summary>
        private volatile bool closeRequested;

        /// <summary>
        /// Raised at the end of every CloseAsync call.
        /// </summary>
        public event Action OnClosed;
        /// <summary>
        /// Raised when Receive gets a close frame or fails.
        /// </summary>
        public event Action OnWebSocketClosed;

        /// <summary>
        /// Set on a successful connect and on each ping message.
        /// </summary>
        public DateTime LastPingTime { get; private set; }

        public CancellationTokenSource GetCancellationToken()
        {
            return cancellationTokenSource;
        }

        /// <summary>
        /// Operations that already hold the old token keep it. Only later calls use the new source.
        /// </summary>
        public void ClearCancellationToken()
        {
            cancellationTokenSource = new CancellationTokenSource();
        }

        public async Task<bool> ConnectAsync(string url)
        {
            try
            {
                // If the source is already cancelled, the connect fails at once and returns false.
                CancellationToken token = cancellationTokenSource.Token;
                ClientWebSocket socket = new ClientWebSocket();
                // The new socket is published before the old one is disposed, so later Send and
                // Receive calls use the new one.
                ClientWebSocket oldSocket = webSocket;
                webSocket = socket;
                // Reset so that a close started by the new server gets answered.
                closeRequested = false;
                oldSocket?.Dispose();

                // A failed connect throws into the catch, so false covers both a throw and a
                // socket left in a state other than open.
                await socket.ConnectAsync(new Uri(url), token);
                if (socket.State == WebSocketState.Open)
                {
                    // Starts the ping clock at connect time.
                    LastPingTime = DateTime.Now;
                    return true;
                }
                LogWriter.Error("WebSocket not open after connect, state: " + socket.State);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ConnectAsync: " + ex.Message);
            }
            return false;
        }

        public async Task Send(string message)
        {
            // Waits outside the try, so Release in finally runs only after a successful acquire.
            await sendLock.WaitAsync();
            try
            {
                // Reads the field once, so a concurrent ConnectAsync swap can't change the socket
                // partway through a send.
                ClientWebSocket socket = webSocket;
                if (socket == null || socket.State != WebSocketState.Open)
                {
                    LogWriter.Warning("WebSocket not open, message not sent");
                    return;
                }

                byte[] data = Encoding.UTF8.GetBytes(message);
                // The linked token ends the send on the shared cancel or after 30 seconds,
                // whichever comes first. Either outcome is logged, not thrown.
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(SendTimeoutSeconds));
                    await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, timeout.Token);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in Send: " + ex.Message);
            }
            finally
            {
                sendLock.Release();
            }
        }

        public async Task<string> Receive()
        {
            ClientWebSocket socket = webSocket;
            // Unlike a close frame, which returns null, a socket that isn't open throws
            // InvalidOperationException.
            if (socket == null || socket.State != WebSocketState.Open)
            {
                throw new InvalidOperationException("WebSocket is not open");
            }

            WebSocketMessageType messageType;
            byte[] data;
            try
            {
                // One 8 KB buffer is reused, and each chunk is copied out before the next receive
                // overwrites it. For example, a 20,000-byte message takes at least three chunks:
                // 8192, 8192 and 3616 bytes.
                ArraySegment<byte> buffer = new ArraySegment<byte>(new byte[ReceiveBufferSize]);
                using (MemoryStream stream = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, cancellationTokenSource.Token);
                        stream.Write(buffer.Array, buffer.Offset, result.Count);
                    }
                    while (!result.EndOfMessage);

                    // The type of the final chunk decides how the whole message is decoded.
                    messageType = result.MessageType;
                    data = stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                // Any receive failure, cancellation included, raises OnWebSocketClosed before
                // rethrowing, so listeners learn of it even if the caller only handles the
                // exception.
                LogWriter.Error("Exception in Receive: " + ex.Message);
                OnWebSocketClosed?.Invoke();
                throw;
            }

            // Server-initiated close: reply unless this side already sent its own close, then
            // raise the event and return null.
            if (messageType == WebSocketMessageType.Close)
            {
                LogWriter.Info("WebSocket closed: " + socket.CloseStatus + " " + socket.CloseStatusDescription);
                if (!closeRequested)
                {
                    // Replying completes the close handshake so that the socket can reach the
                    // Closed state.
                    await AnswerClose(socket);
                }
                OnWebSocketClosed?.Invoke();
                return null;
            }

            // DecodeMessage returns an empty string on failure, so a bad frame surfaces as empty
            // text, not an exception.
            string message = DecodeMessage(messageType, data);
            // A ping is still returned to the caller. Only the timestamp is updated here.
            if (IsPingMessage(message))
            {
                LastPingTime = DateTime.Now;
            }
            return message;
        }

        public async Task CloseAsync()
        {
            ClientWebSocket socket = webSocket;
            try
            {
                // Set before closing, so a concurrent Receive that sees the server's answering
                // close doesn't send a second close.
                closeRequested = true;
                // In CloseReceived the server closed first, and CloseAsync here completes the
                // handshake.
                if (socket != null && (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived))
                {
                    // CancellationToken.None keeps the shared cancel from cutting the handshake
                    // short. The 5-second race below bounds it instead.
                    Task closeTask = socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Host closing", CancellationToken.None);
                    // Awaiting closeTask when it wins passes any exception it raised into the
                    // catch.
                    if (await Task.WhenAny(closeTask, Task.Delay(TimeSpan.FromSeconds(CloseTimeoutSeconds))) == closeTask)
                    {
                        await closeTask;
                    }
                    else
                    {
                        LogWriter.Warning("WebSocket close not answered, aborting");
                        // Observes a later fault of the abandoned close task so that fault is not
                        // left unobserved.
                        closeTask.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                        // Abort drops the connection without waiting any longer for the server.
                        socket.Abort();
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in CloseAsync: " + ex.Message);
                socket?.Abort();
            }
            // Raised on every path, including when no socket was open.
            OnClosed?.Invoke();
        }

        private async Task AnswerClose(ClientWebSocket socket)
        {
            // Shares sendLock with Send so the close frame doesn't interleave with an outgoing
            // message.
            await sendLock.WaitAsync();
            try
            {
                // Only in CloseReceived is the server waiting for a reply. Other states need
                // nothing sent.
                if (socket.State == WebSocketState.CloseReceived)
                {
                    using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(CloseTimeoutSeconds)))
                    {
                        // CloseOutputAsync sends this side's close without waiting for another,
                        // since the server's close has already arrived.
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, timeout.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in AnswerClose: " + ex.Message);
                // A failed or timed-out reply aborts the socket so that it doesn't stay
                // half-closed.
                socket.Abort();
            }
            finally
            {
                sendLock.Release();
            }
        }

        private string DecodeMessage(WebSocketMessageType messageType, byte[] data)
        {
            try
            {
                // Binary frames are treated as gzip-compressed UTF-8 text, and text frames as
                // plain UTF-8.
                if (messageType == WebSocketMessageType.Binary)
                {
                    using (MemoryStream input = new MemoryStream(data))
                    using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
                    using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception ex)
            {
                // Corrupt gzip data or a read error gives an empty string.
                LogWriter.Error("Exception in DecodeMessage: " + ex.Message);
            }
            return string.Empty;
        }

        private bool IsPingMessage(string message)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    // JSON that isn't an object, such as an array or a number, gives null here and
                    // counts as not a ping. Invalid JSON throws, is logged, and gives false.
                    JObject json = JToken.Parse(message) as JObject;
                    return json != null && json.Value<string>("message_type") == WebSocketDef.MESSAGE_TYPE__PING;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in IsPingMessage: " + ex.Message);
            }
            return false;
        }
    }
}
