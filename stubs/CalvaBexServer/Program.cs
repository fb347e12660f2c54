// Stand-in for the CalvaBex broker, web API, public-IP service and log storage, for local runs and tests.
// Run: dotnet bin/Debug/net10.0/CalvaBexServer.dll --urls http://127.0.0.1:5080 [--token t0k] [--ping-seconds 10]
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
app.UseWebSockets();

string brokerToken = app.Configuration["token"] ?? "t0k";
int pingSeconds = int.TryParse(app.Configuration["ping-seconds"], out int ps) && ps > 0 ? ps : 10;

var hosts = new ConcurrentDictionary<string, HostConnection>();
var viewerMessages = new List<(string To, JsonElement Message)>();   // message_to frames from hosts, in order
var hostUpdates = new Dictionary<string, List<JsonElement>>();       // host machine id -> details of host_details_update
var records = new List<object>();                                    // accepted web API inputs
var sessions = new HashSet<string>();                                // LogSesionIDs handed out
var uploads = new ConcurrentDictionary<string, byte[]>();
var stateLock = new object();
int lastSessionId = 0;

// ---- Broker: host websocket ----
app.Map("/proxy/remotehosts", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
    {
        return Results.BadRequest("websocket expected");
    }
    string machineId = ctx.Request.Query["machine_id"].ToString();
    if (string.IsNullOrEmpty(machineId))
    {
        return Results.BadRequest("machine_id required");
    }
    bool gzip = ctx.Request.Query["gzip_output"].ToString() == "yes";
    var conn = new HostConnection(await ctx.WebSockets.AcceptWebSocketAsync(), gzip);

    if (ctx.Request.Query["token"].ToString() != brokerToken)
    {
        app.Logger.LogInformation("Host {Id}: invalid token", machineId);
        await conn.Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { message_type = "error", error_code = "406", desc = "invalid token" }),
            WebSocketMessageType.Text, true, CancellationToken.None);
        await conn.CloseAsync(WebSocketCloseStatus.PolicyViolation, "invalid token");
        return Results.Empty;
    }

    HostConnection? old = null;
    hosts.AddOrUpdate(machineId, conn, (_, prev) => { old = prev; return conn; });
    if (old != null)
    {
        _ = old.CloseAsync(WebSocketCloseStatus.NormalClosure, "replaced");
    }
    app.Logger.LogInformation("Host {Id} connected (gzip {Gzip})", machineId, gzip);

    using var done = new CancellationTokenSource();
    var pinger = Task.Run(async () =>
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(pingSeconds));
        try
        {
            while (await timer.WaitForNextTickAsync(done.Token))
            {
                await conn.SendAsync("{\"message_type\":\"ping\"}");
            }
        }
        catch (OperationCanceledException)
        {
        }
    });

    try
    {
        string? text;
        while ((text = await conn.ReceiveAsync(ctx.RequestAborted)) != null)
        {
            try
            {
                JsonElement msg = JsonDocument.Parse(text).RootElement.Clone();
                string? type = msg.TryGetProperty("message_type", out JsonElement t) ? t.GetString() : null;
                if (type == "message_to")
                {
                    string to = msg.TryGetProperty("to_machine_id", out JsonElement v) ? v.GetString() ?? "" : "";
                    lock (stateLock) { viewerMessages.Add((to, msg)); }
                }
                else if (type == "host_details_update" && msg.TryGetProperty("details", out JsonElement details))
                {
                    lock (stateLock)
                    {
                        if (!hostUpdates.TryGetValue(machineId, out var list))
                        {
                            hostUpdates[machineId] = list = new List<JsonElement>();
                        }
                        list.Add(details);
                    }
                }
            }
            catch (Exception ex)
            {
                app.Logger.LogWarning("Host {Id}: unreadable frame: {Error}", machineId, ex.Message);
            }
        }
        await conn.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye");
    }
    catch (Exception ex)
    {
        app.Logger.LogInformation("Host {Id}: socket ended: {Error}", machineId, ex.Message);
    }
    finally
    {
        done.Cancel();
        await pinger;
        hosts.TryRemove(new KeyValuePair<string, HostConnection>(machineId, conn));
        app.Logger.LogInformation("Host {Id} disconnected", machineId);
    }
    return Results.Empty;
});

// ---- Viewers played over plain HTTP ----
app.MapPost("/viewer/send", async (HttpContext ctx, string host) =>
{
    JsonObject? body;
    try
    {
        body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject;
    }
    catch (JsonException)
    {
        body = null;
    }
    if (body == null)
    {
        return Results.BadRequest(new { sent = false, error = "JSON object expected" });
    }
    var msg = new JsonObject { ["message_type"] = "message_from" };
    foreach (var kv in body)
    {
        if (kv.Key != "message_type")
        {
            msg[kv.Key] = kv.Value?.DeepClone();
        }
    }
    if (!hosts.TryGetValue(host, out var conn) || !await conn.SendAsync(msg.ToJsonString()))
    {
        return Results.NotFound(new { sent = false, error = "host not connected" });
    }
    return Results.Ok(new { sent = true });
});

app.MapGet("/viewer/messages", (string machine_id) =>
{
    lock (stateLock)
    {
        return Results.Json(viewerMessages.Where(m => m.To == machine_id).Select(m => m.Message).ToList());
    }
});

app.MapGet("/viewer/hostupdates", (string host) =>
{
    lock (stateLock)
    {
        return Results.Json(hostUpdates.TryGetValue(host, out var list) ? list.ToList() : new List<JsonElement>());
    }
});

app.MapGet("/hosts", () => Results.Json(hosts.Keys.OrderBy(k => k).ToList()));

// ---- Web API ----
static string? Prop(JsonElement input, string name)
{
    foreach (var p in input.EnumerateObject())
    {
        if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
        {
            return p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString(),
                JsonValueKind.Number => p.Value.GetRawText(),
                _ => null
            };
        }
    }
    return null;
}

static bool HasArray(JsonElement input, string name) =>
    input.EnumerateObject().Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.Array);

app.MapPost("/api/{endpoint}", async (HttpContext ctx, string endpoint) =>
{
    string[] known = { "updateStartTime", "updateEndTime", "updateConnectionType", "updateEndTimeBrowser", "updateFileTransfer" };
    if (!known.Contains(endpoint))
    {
        return Results.NotFound(new { status = "error", message = "unknown endpoint" });
    }
    JsonElement input;
    try
    {
        input = (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement.Clone();
    }
    catch (JsonException)
    {
        return Results.BadRequest(new { status = "error", message = "invalid JSON" });
    }
    if (input.ValueKind != JsonValueKind.Object)
    {
        return Results.BadRequest(new { status = "error", message = "JSON object expected" });
    }

    lock (stateLock)
    {
        object data = new { };
        string? error = null;
        switch (endpoint)
        {
            case "updateStartTime":
                string id = (++lastSessionId).ToString();
                sessions.Add(id);
                data = new { LogSesionID = id };
                break;
            case "updateEndTime":
                if (!sessions.Contains(Prop(input, "LogSesionID") ?? "")) error = "unknown session";
                break;
            case "updateConnectionType":
                if (!sessions.Contains(Prop(input, "SessionLogId") ?? "")) error = "unknown session";
                break;
            case "updateEndTimeBrowser":
                if (string.IsNullOrEmpty(Prop(input, "SessionId"))) error = "SessionId required";
                break;
            case "updateFileTransfer":
                if (string.IsNullOrEmpty(Prop(input, "SessionId")) || !HasArray(input, "Files")) error = "SessionId and Files required";
                break;
        }
        if (error != null)
        {
            return Results.Json(new { status = "error", message = error });
        }
        records.Add(new { endpoint, input });
        return Results.Json(new { status = "success", data });
    }
});

app.MapGet("/api/records", () =>
{
    lock (stateLock)
    {
        return Results.Json(records.ToList());
    }
});

// ---- Public-IP service ----
app.MapGet("/ip", (HttpContext ctx) =>
{
    var ip = ctx.Connection.RemoteIpAddress;
    return Results.Text(ip == null ? "" : (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString());
});

// ---- Log storage (pre-signed PUT URLs) ----
app.MapPut("/upload/{**name}", async (HttpContext ctx, string name) =>
{
    using var ms = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(ms);
    uploads[name] = ms.ToArray();
    return Results.Ok();
});

app.MapGet("/upload/{**name}", (string name) =>
    uploads.TryGetValue(name, out var data) ? Results.Bytes(data, "application/octet-stream") : Results.NotFound());

app.Run();
