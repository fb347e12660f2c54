// Stand-in for the CalvaBex broker (one connected host's websocket), for local runs and tests.
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;

public sealed class HostConnection
{
    private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

    public HostConnection(WebSocket socket, bool gzip)
    {
        Socket = socket;
        Gzip = gzip;
    }

    public WebSocket Socket { get; }
    public bool Gzip { get; }

    // One frame a message: gzip-compressed binary when the host asked gzip_output=yes, else text. Sends are serialized.
    public async Task<bool> SendAsync(string json)
    {
        byte[] data = Encoding.UTF8.GetBytes(json);
        WebSocketMessageType type = WebSocketMessageType.Text;
        if (Gzip)
        {
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true))
            {
                gz.Write(data, 0, data.Length);
            }
            data = ms.ToArray();
            type = WebSocketMessageType.Binary;
        }

        await sendLock.WaitAsync();
        try
        {
            if (Socket.State != WebSocketState.Open)
            {
                return false;
            }
            await Socket.SendAsync(data, type, true, CancellationToken.None);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            sendLock.Release();
        }
    }

    public async Task CloseAsync(WebSocketCloseStatus status, string reason)
    {
        await sendLock.WaitAsync();
        try
        {
            if (Socket.State == WebSocketState.Open || Socket.State == WebSocketState.CloseReceived)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await Socket.CloseOutputAsync(status, reason, cts.Token);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            sendLock.Release();
        }
    }

    // One whole message as text (binary frames are unzipped when gzip), or null when the socket closes.
    public async Task<string?> ReceiveAsync(CancellationToken token)
    {
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult result = await Socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            ms.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                byte[] data = ms.ToArray();
                if (result.MessageType == WebSocketMessageType.Binary && data.Length > 1 && data[0] == 0x1f && data[1] == 0x8b)
                {
                    using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
                    using var plain = new MemoryStream();
                    gz.CopyTo(plain);
                    data = plain.ToArray();
                }
                return Encoding.UTF8.GetString(data);
            }
        }
    }
}
