// Stand-in for the game's server and account service (not the real ones): accounts, the room list and rooms
// over HTTP and WebSockets on 127.0.0.1. Options: --port=2567 --round-seconds=30 --udp=URI (announced on /transport);
// the maps come from assets/legacy under the working folder.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

string? Option(string name) => args.LastOrDefault(a => a.StartsWith($"--{name}="))?[(name.Length + 3)..];
var port = int.Parse(Option("port") ?? "2567");
var udp = Option("udp");
var legacy = Path.Combine("assets", "legacy");
var maps = (Directory.Exists(legacy) ? Directory.GetDirectories(legacy) : []).Order()
    .Select(folder => Path.Combine(folder, "map.json")).Where(File.Exists).Select(GameMap.Load).ToList();
if (maps.Count == 0)
{
    Console.Error.WriteLine($"No map.json under {Path.GetFullPath(legacy)}");
    return 1;
}
var accounts = new Accounts();
var lobby = new Lobby(maps, int.Parse(Option("round-seconds") ?? "30"), accounts);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");
app.UseWebSockets();

IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);
string Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..].Trim() : "";
async Task<JsonObject> Body(HttpRequest request)
{
    try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? []; }
    catch (JsonException) { return []; }
}

app.MapPost("/auth/register", async (HttpRequest request) =>
{
    var body = await Body(request);
    if (Read.Str(body["name"]) is not { } name || Read.Str(body["password"]) is not { } password)
        return Error(400, "Name and password are required.");
    return accounts.Register(name, password) is { } refusal ? Error(400, refusal) : Results.Json(new { name });
});
app.MapPost("/auth/login", async (HttpRequest request) =>
{
    var body = await Body(request);
    return accounts.Login(Read.Str(body["name"]) ?? "", Read.Str(body["password"]) ?? "") is { } session
        ? Results.Json(new { token = session.Token, name = session.Name })
        : Error(401, "Wrong name or password.");
});
app.MapGet("/auth/me", (HttpRequest request) =>
    accounts.NameOf(Bearer(request)) is { } name ? Results.Json(new { name }) : Error(401, "Not signed in."));
app.MapPost("/auth/logout", (HttpRequest request) =>
    accounts.Logout(Bearer(request)) ? Results.Json(new { }) : Error(401, "Not signed in."));

app.MapGet("/rooms", (HttpRequest request) =>
    Bearer(request) is { Length: > 0 } token && accounts.NameOf(token) == null
        ? Error(401, "Login expired. Sign in again.") : Results.Json(lobby.Listing()));
app.MapGet("/transport", () => udp == null ? Error(404, "No UDP endpoint.") : Results.Json(new { version = 21, udp }));

app.MapPost("/matchmake/{method}/{target}", async (string method, string target, HttpRequest request) =>
{
    try
    {
        var (roomId, sessionId) = lobby.Matchmake(method, target, await Body(request));
        return Results.Json(new { roomId, sessionId });
    }
    catch (Refused refused) { return Error(refused.Status, refused.Message); }
});

// A room's WebSocket: {endpoint}/{roomId}?sessionId=... with a seat reserved by /matchmake.
app.Map("/{roomId}", async (HttpContext context, string roomId) =>
{
    if (!context.WebSockets.IsWebSocketRequest || !lobby.Rooms.TryGetValue(roomId, out var room))
    {
        context.Response.StatusCode = 404;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var link = new Link(socket);
    var player = room.Join(context.Request.Query["sessionId"].ToString(), link);
    if (player == null)
    {
        await socket.CloseAsync((WebSocketCloseStatus)4002, "No seat: the reservation expired or the match started.", default);
        return;
    }
    var sending = link.Pump();
    try { await link.Receive((type, data) => room.Message(player, type, data)); }
    finally
    {
        room.Leave(player);
        link.Complete();
        await sending;
    }
});

// The clock: 60 ticks a second, catching up after a late wake-up.
_ = Task.Run(async () =>
{
    using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(1000.0 / 60));
    var clock = Stopwatch.StartNew();
    long ticks = 0;
    while (await timer.WaitForNextTickAsync())
        while (ticks < clock.Elapsed.TotalSeconds * 60)
        {
            ticks++;
            lobby.Tick();
        }
});

await app.StartAsync();
Console.WriteLine($"Server stand-in listening on ws://127.0.0.1:{port} ({maps.Count} maps: {string.Join(", ", maps.Select(m => m.Key))})");
await app.WaitForShutdownAsync();
return 0;

/// <summary>One client's WebSocket: frames are JSON text arrays [type, data]; sends go through one queue.</summary>
sealed class Link(WebSocket socket)
{
    readonly Channel<string> _out = Channel.CreateUnbounded<string>();

    public void SendJson(string type, string json) => _out.Writer.TryWrite($"[{JsonSerializer.Serialize(type)},{json}]");
    public void Send(string type, object data) => SendJson(type, JsonSerializer.Serialize(data));
    public void Complete() => _out.Writer.TryComplete();

    public async Task Pump()
    {
        try
        {
            await foreach (var frame in _out.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, default);
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
        }
        catch (WebSocketException) { }
    }

    /// <summary>Hands each well-formed frame to the handler until the client closes or drops.</summary>
    public async Task Receive(Action<string, JsonNode?> handler)
    {
        var buffer = new byte[16 * 1024];
        try
        {
            while (true)
            {
                using var message = new MemoryStream();
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer.AsMemory(), default);
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) return;
                JsonNode? frame = null;
                try { frame = JsonNode.Parse(message.ToArray()); } catch (JsonException) { }
                if (frame is JsonArray { Count: 2 } pair && Read.Str(pair[0]) is { } type) handler(type, pair[1]);
            }
        }
        catch (WebSocketException) { }
    }
}
