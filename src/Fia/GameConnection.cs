/*
 * Connects the game client to a server, preferring an ENet/UDP transport found by an HTTP
 * discovery request and falling back to a Colyseus room over WebSocket. Connect and
 * ConnectTraining first run DiscoverUdp, then TryUdp, and only when that returns false do they
 * join a room and attach its message handlers. Both transports feed incoming messages into
 * Dispatch, which checks the protocol version and raises the typed events. Outgoing messages go
 * through SendMessage to whichever transport is live. A second class turns arrow-key state into
 * one movement direction and self-checks the inventory key mapping.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Colyseus;
using Colyseus.Schema;
using Godot;
namespace Fia
{
    // Owns all networking for the client: ENet/UDP when available,
    // otherwise Colyseus over WebSocket. Poll() pumps the ENet transport.
    public sealed class GameConnection
    {
        /// <summary>
        /// Sent with lobby listing and connection requests; when empty, it is left out of the
        /// listing request and of the Colyseus options in Connect.
        /// </summary>
        public string Token { get; set; } = "";
        /// <summary>
        /// When true, a failed UDP connect rethrows to the caller instead of falling back to
        /// WebSocket.
        /// </summary>
        public bool RequireUdp { get; set; }
        /// <summary>
        /// Set by the caller or filled by DiscoverUdp; an empty value makes TryUdp return false at
        /// once.
        /// </summary>
        public string UdpEndpoint { get; set; } = "";
        public string UdpCaFile { get; set; } = "";
        /// <summary>
        /// When false, DiscoverUdp makes no request and leaves UdpEndpoint exactly as set.
        /// </summary>
        internal bool AllowUdpDiscovery { get; set; } = true;
        /// <summary>
        /// Endpoint whose discovery produced the current UdpEndpoint; empty when the endpoint was
        /// set by hand or cleared.
        /// </summary>
        string _discoveredFrom = "";
        public string Transport => _udp?.Connected == true ? "ENet/UDP" : "WebSocket";
        /// <summary>
        /// Shared by listing and discovery; the four-second timeout surfaces as
        /// TaskCanceledException, which DiscoverUdp swallows.
        /// </summary>
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };
        public static async Task<LobbyListing> List(string endpoint, string token = "")
        {
            var source = new Uri(endpoint);
            var url = new UriBuilder(source)
            {
                Scheme = source.Scheme == "wss" ? "https" : source.Scheme == "ws" ? "http" : source.Scheme,
                Path = "/rooms", Query = ""
            };
            using var request = new HttpRequestMessage(HttpMethod.Get, url.Uri);
            if (token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var listing = JsonSerializer.Deserialize<LobbyListing>(await response.Content.ReadAsStringAsync());
            if (listing == null) throw new InvalidOperationException("Empty lobby response");
            if (listing.version != Protocol.Version)
                throw new InvalidOperationException("Server version differs. Restart server and client.");
            return listing;
        }
        public event Action<Welcome> Welcomed;
        public event Action<Snapshot> Updated;
        public event Action<string> Closed;
        public event Action<string> Notice;
        /// <summary>
        /// Raised for every incoming message before parsing, including types Dispatch otherwise
        /// ignores.
        /// </summary>
        internal event Action<string, string> RawReceived;
        /// <summary>
        /// A room counts as connected until its leave handler or Disconnect clears it.
        /// </summary>
        public bool Connected => _udp?.Connected == true || _room != null;
        /// <summary>
        /// Welcome and snapshot payloads are JSON strings deserialized here and dropped without
        /// notice when null or from another protocol version; notices pass through as raw text.
        /// </summary>
        void Dispatch(string type, string data)
        {
            RawReceived?.Invoke(type, data);
            if (type == "welcome")
            {
                var welcome = JsonSerializer.Deserialize<Welcome>(data);
                if (welcome?.version == Protocol.Version) Welcomed?.Invoke(welcome);
            }
            else if (type == "snapshot")
            {
                var snapshot = JsonSerializer.Deserialize<Snapshot>(data);
                if (snapshot?.version == Protocol.Version) Updated?.Invoke(snapshot);
            }
            else if (type == "notice") Notice?.Invoke(data);
        }
        /// <summary>
        /// Must be called regularly while on UDP so the ENet transport processes traffic; does
        /// nothing on WebSocket.
        /// </summary>
        public void Poll() => _udp?.Poll();
        async Task DiscoverUdp(string endpoint)
        {
            if (!AllowUdpDiscovery) return;
            // A discovery from another server is not trusted for this connection.
            if (_discoveredFrom.Length > 0 && _discoveredFrom != endpoint)
            {
                // Clearing forces a fresh discovery against the new endpoint.
                UdpEndpoint = "";
                _discoveredFrom = "";
            }
            // An endpoint already set or discovered for this server is kept without another
            // request.
            if (UdpEndpoint.Length > 0) return;
            var source = new Uri(endpoint);
            // Discovery runs only for loopback or TLS endpoints; a plain ws endpoint on a remote
            // host leaves UdpEndpoint empty.
            if (!source.IsLoopback && source.Scheme != "wss" && source.Scheme != "https") return;
            try
            {
                var url = new UriBuilder(source)
                {
                    Scheme = source.Scheme == "wss" || source.Scheme == "https" ? "https" : "http",
                    Path = "/transport", Query = ""
                };
                using var response = await Http.GetAsync(url.Uri);
                if (!response.IsSuccessStatusCode) return;
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // The reply must carry an integer version equal to Protocol.Version and a string
                // udp field, or discovery ends with no result.
                if (!doc.RootElement.TryGetProperty("version", out var version) ||
                    !version.TryGetInt32(out var serverVersion) || serverVersion != Protocol.Version ||
                    !doc.RootElement.TryGetProperty("udp", out var udp) ||
                    udp.ValueKind != JsonValueKind.String) return;
                var value = udp.GetString();
                if (Uri.TryCreate(value, UriKind.Absolute, out var parsed) &&
                    parsed.Scheme == "enets" && parsed.Port > 0)
                {
                    UdpEndpoint = value;
                    _discoveredFrom = endpoint;
                }
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            catch (JsonException) { }
        }
        /// <summary>
        /// Assigns _udp and wires its events before connecting; on any failure the transport is
        /// disposed and cleared, so Connected and SendMessage fall back to the room.
        /// </summary>
        async Task<bool> TryUdp(object request)
        {
            if (UdpEndpoint.Length == 0) return false;
            var udp = new UdpGameTransport();
            _udp = udp;
            udp.Received += Dispatch;
            udp.Closed += reason => Closed?.Invoke(reason);
            try
            {
                await udp.Connect(UdpEndpoint, UdpCaFile, request);
                GD.Print("FIA_TRANSPORT ENet/UDP");
                return true;
            }
            catch
            {
                udp.Dispose();
                _udp = null;
                // With RequireUdp set, the exception reaches the caller of Connect and no
                // WebSocket room is tried.
                if (RequireUdp) throw;
                GD.Print("FIA_TRANSPORT UDP unavailable; using encrypted WebSocket when endpoint is WSS.");
                return false;
            }
        }
        /// <summary>
        /// mode selects the Colyseus call: create makes a new snow_arena room, join uses roomId,
        /// and any other value joins or creates. The same values go to the UDP handshake as an
        /// anonymous object.
        /// </summary>
        public async Task Connect(string endpoint, string name, string mode = "quick",
            string roomId = "", string title = "Snow room", string mapKey = "")
        {
            await DiscoverUdp(endpoint);
            if (await TryUdp(new { mode, name, roomId, title, mapKey, token = Token, version = Protocol.Version }))
                return;
            var client = new Client(endpoint);
            var options = new Dictionary<string, object>
            {
                ["name"] = name,
                ["version"] = Protocol.Version,
                ["title"] = title
            };
            if (Token.Length > 0) options["token"] = Token;
            if (mapKey.Length > 0) options["mapKey"] = mapKey;
            Room<EmptyState> room = mode == "create" ? await client.Create<EmptyState>("snow_arena", options) :
                mode == "join" ? await client.JoinById<EmptyState>(roomId, options) :
                await client.JoinOrCreate<EmptyState>("snow_arena", options);
            await Attach(room);
        }
        /// <summary>
        /// On the WebSocket path this always creates a new snow_training room, and the token is
        /// sent even when empty.
        /// </summary>
        public async Task ConnectTraining(string endpoint, string course, int stage = 0)
        {
            await DiscoverUdp(endpoint);
            if (await TryUdp(new { mode = "training", course, stage, token = Token, version = Protocol.Version }))
                return;
            var client = new Client(endpoint);
            var options = new Dictionary<string, object>
            {
                ["version"] = Protocol.Version,
                ["token"] = Token,
                ["course"] = course,
                ["stage"] = stage
            };
            var room = await client.Create<EmptyState>("snow_training", options);
            await Attach(room);
        }
        /// <summary>
        /// Sets _room before registering handlers so the welcome and snapshot guards match, and
        /// those guards drop messages from a room that has since been replaced or cleared. ready is
        /// sent only after all handlers are registered.
        /// </summary>
        async Task Attach(Room<EmptyState> room)
        {
            _room = room;
            room.OnMessage<string>("welcome", data =>
            {
                if (_room != room) return;
                Dispatch("welcome", data);
            });
            room.OnMessage<string>("snapshot", data =>
            {
                if (_room != room) return;
                Dispatch("snapshot", data);
            });
            room.OnMessage<string>("notice", message => Dispatch("notice", message));
            // Only the current room clears _room and raises Closed with the leave code in
            // parentheses.
            room.OnLeave += code =>
            {
                if (_room == room) { _room = null; Closed?.Invoke($"Disconnected ({code})"); }
            };
            await room.Send("ready");
        }
        /// <summary>
        /// Like every sender below, this routes through SendMessage and is dropped without error
        /// when neither transport is connected.
        /// </summary>
        public Task Input(long seq, float x, float y, float aimX, float aimY, bool fire) =>
            SendMessage("input", new Dictionary<string, object>
            {
                ["seq"] = seq, ["x"] = x, ["y"] = y, ["aimX"] = aimX, ["aimY"] = aimY, ["fire"] = fire
            });
        public Task UseItem(long seq, int round, int slot, int kind) =>
            SendMessage("useItem", new Dictionary<string, object>
            {
                ["seq"] = seq, ["round"] = round, ["slot"] = slot, ["kind"] = kind
            });
        public Task ConfigureAi(string action, string id, int characterId, int team, string difficulty) =>
            SendMessage("ai", new Dictionary<string, object>
            {
                ["action"] = action, ["id"] = id, ["characterId"] = characterId, ["team"] = team,
                ["difficulty"] = difficulty
            });
        public Task Prepare(bool value) => SendMessage("prepare", value);
        public Task Character(int value) => SendMessage("character", value);
        public Task Team(int value) => SendMessage("team", value);
        public Task Map(string key) => SendMessage("map", key);
        public Task RandomMap(string theme) => SendMessage("randomMap", new { theme });
        public Task Start() => SendMessage("start", null);
        public Task Training(string action) => SendMessage("training", action);
        public Task Rematch() => SendMessage("back", null);
        /// <summary>
        /// Prefers a connected UDP transport, otherwise the room; with neither, it returns a
        /// completed task so callers can await without a null check.
        /// </summary>
        public Task SendMessage(string type, object value = null) =>
            _udp?.Connected == true ? _udp.Send(type, value) : _room?.Send(type, value) ?? Task.CompletedTask;
        /// <summary>
        /// Each field is cleared before disposing or leaving, so anything raised meanwhile sees no
        /// active transport. Closed fires once for a connected UDP transport and once for a room.
        /// </summary>
        public async Task Disconnect()
        {
            var udp = _udp;
            _udp = null;
            bool wasConnected = udp?.Connected == true;
            udp?.Dispose();
            if (wasConnected) Closed?.Invoke("Returned to lobby.");
            var room = _room; _room = null;
            if (room != null)
            {
                Closed?.Invoke("Returned to lobby.");
                await room.Leave(true);
            }
        }
        private Room<EmptyState> _room;
        UdpGameTransport _udp;
        /// <summary>
        /// Room state type with no fields; game data arrives through messages instead.
        /// </summary>
        public sealed class EmptyState : Schema { }
    }

    // Movement from the arrow keys only. A direction changes on a fresh
    // key-down edge; releasing the active key stops movement, and a key that
    // is still held is picked up again on the next read.
    public sealed class LegacyMovementInput
    {
        /// <summary>
        /// Index order matches the switch in Read: 0 Up, 1 Down, 2 Left, 3 Right.
        /// </summary>
        static readonly Key[] Keys = { Key.Up, Key.Down, Key.Left, Key.Right };
        /// <summary>
        /// Key states from the previous Read, used to detect fresh presses.
        /// </summary>
        readonly bool[] _held = new bool[4];
        /// <summary>
        /// -1 means no movement.
        /// </summary>
        int _direction = -1;
        public Vector2 Read(System.Func<Key, bool> down)
        {
            var now = Array.ConvertAll(Keys, k => down(k));
            // With no active direction, the first held key in index order is taken, which lets a
            // still-held key resume after the active one is released.
            if (_direction < 0) _direction = Array.FindIndex(now, b => b);
            for (int i = 0; i < 4; i++)
            {
                // A fresh press overrides the current direction; when several arrive together, the
                // lowest index wins.
                if (now[i] && !_held[i]) { _direction = i; break; }
            }
            // Releasing the active key gives zero for this read even if other keys are held.
            if (_direction >= 0 && !now[_direction]) _direction = -1;
            now.CopyTo(_held, 0);
            return _direction switch
            {
                0 => Vector2.Up,
                1 => Vector2.Down,
                2 => Vector2.Left,
                3 => Vector2.Right,
                _ => Vector2.Zero
            };
        }
        public void Reset() { Array.Clear(_held); _direction = -1; }
        /// <summary>
        /// Throws on the first failed check. Traced sequence: Up alone gives Up, adding Right gives
        /// Right, releasing Right gives zero, Up still held then gives Up, and no keys gives zero.
        /// </summary>
        public static void Verify()
        {
            void Check(bool ok) { if (!ok) throw new InvalidOperationException("Inventory/movement key mapping failed"); }
            Check(InventoryControls.Slot(Key.Q) == 0 && InventoryControls.Slot(Key.W) == 1 &&
                InventoryControls.Slot(Key.A) == 2 && InventoryControls.Slot(Key.S) == 3 &&
                InventoryControls.Slot(Key.Shift) == 4);
            Check(InventoryControls.Slot(Key.D) < 0 && InventoryControls.Slot(Key.F) < 0 &&
                InventoryControls.Slot(Key.E) < 0 && InventoryControls.Slot(Key.R) < 0);
            var input = new LegacyMovementInput();
            // W, A, S and D produce no movement because only arrows are read.
            Check(input.Read(k => k == Key.A || k == Key.D || k == Key.W || k == Key.S) == Vector2.Zero);
            Check(input.Read(k => k == Key.Up) == Vector2.Up);
            Check(input.Read(k => k is Key.Up or Key.Right) == Vector2.Right);
            Check(input.Read(k => k == Key.Up) == Vector2.Zero); // releasing the active key stops
            Check(input.Read(k => k == Key.Up) == Vector2.Up); // a still-held key is picked up again
            Check(input.Read(_ => false) == Vector2.Zero);
            input.Reset();
            GD.Print("PASS keys: arrows only, last new direction, release stop, Q/W/A/S inventory");
        }
    }
}
