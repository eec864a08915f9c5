// Replacement for the Colyseus C# client (not Colyseus): HTTP matchmaking, then one WebSocket whose frames are JSON [type, data].
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Colyseus.Schema
{
    /// <summary>
    /// Empty in this stub, and nothing is ever decoded into it; in the Colyseus client, room state
    /// classes derive from Schema and are kept in sync from server patches.
    /// </summary>
    public class Schema { }
}

namespace Colyseus
{
    public class Client
    {
        static readonly HttpClient Http = new();
        readonly Uri _endpoint;

        public Client(string endpoint) => _endpoint = new Uri(endpoint);

        public Task<Room<T>> Create<T>(string roomName, Dictionary<string, object> options) => Matchmake<T>("create", roomName, options);
        public Task<Room<T>> JoinById<T>(string roomId, Dictionary<string, object> options) => Matchmake<T>("joinById", roomId, options);
        public Task<Room<T>> JoinOrCreate<T>(string roomName, Dictionary<string, object> options) => Matchmake<T>("joinOrCreate", roomName, options);

        // POST /matchmake/{method}/{target} answers {roomId, sessionId} or {error}; the room is then opened at {endpoint}/{roomId}.
        async Task<Room<T>> Matchmake<T>(string method, string target, Dictionary<string, object> options)
        {
            var context = SynchronizationContext.Current;
            var http = new UriBuilder(_endpoint)
            {
                Scheme = _endpoint.Scheme == "wss" ? "https" : _endpoint.Scheme == "ws" ? "http" : _endpoint.Scheme,
                Path = $"/matchmake/{method}/{Uri.EscapeDataString(target)}", Query = ""
            };
            using var response = await Http.PostAsync(http.Uri,
                new StringContent(JsonSerializer.Serialize(options), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            JsonNode? body = null;
            try { body = JsonNode.Parse(text); } catch (JsonException) { }
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException((string?)body?["error"] ?? $"Matchmaking failed ({(int)response.StatusCode})");
            var roomId = (string)body!["roomId"]!;
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new UriBuilder(_endpoint)
            {
                Scheme = _endpoint.Scheme == "https" ? "wss" : _endpoint.Scheme == "http" ? "ws" : _endpoint.Scheme,
                Path = "/" + Uri.EscapeDataString(roomId), Query = "sessionId=" + Uri.EscapeDataString((string)body["sessionId"]!)
            }.Uri, CancellationToken.None);
            return new Room<T>(socket, context);
        }
    }

    public class Room<T>
    {
        readonly ClientWebSocket _socket;
        readonly SynchronizationContext? _context;
        readonly Dictionary<string, Action<JsonElement>> _handlers = new();
        readonly SemaphoreSlim _sending = new(1, 1);

        /// <summary>Raised once when the socket closes, with its close code (1006 when it dropped without one).</summary>
        public event Action<int>? OnLeave;

        internal Room(ClientWebSocket socket, SynchronizationContext? context)
        {
            _socket = socket;
            _context = context;
            _ = Task.Run(Receive);
        }

        // A JSON string reaches the handler as its plain text; anything else as its raw JSON text.
        public void OnMessage<TMessage>(string type, Action<TMessage> handler)
        {
            // Only text reaches the handler here, so any TMessage other than string or object
            // makes the cast throw, whereas the Colyseus client deserializes the payload into
            // TMessage.
            lock (_handlers)
                _handlers[type] = data => handler((TMessage)(object)(data.ValueKind == JsonValueKind.String ? data.GetString()! : data.GetRawText()));
        }

        public async Task Send(string type, object? message = null)
        {
            var frame = JsonSerializer.SerializeToUtf8Bytes(new[] { type, message });
            await _sending.WaitAsync();
            try { await _socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _sending.Release(); }
        }

        /// <summary>
        /// The consented argument is ignored in this stub, which always just closes the socket;
        /// when consented is true, the Colyseus client first tells the room it is leaving.
        /// </summary>
        public Task Leave(bool consented = true) => Close(WebSocketState.Open);

        // Sends the close frame if the socket is still in the given state; the receive loop then ends and raises OnLeave.
        async Task Close(WebSocketState state)
        {
            await _sending.WaitAsync();
            try { if (_socket.State == state) await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
            catch (WebSocketException) { }
            finally { _sending.Release(); }
        }

        async Task Receive()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (true)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    using var frame = JsonDocument.Parse(message.ToArray());
                    Action<JsonElement>? handler;
                    lock (_handlers) _handlers.TryGetValue(frame.RootElement[0].GetString() ?? "", out handler);
                    if (handler != null) Run(handler, frame.RootElement[1].Clone());
                }
            }
            catch (WebSocketException) { }
            var code = (int)(_socket.CloseStatus ?? (WebSocketCloseStatus)1006);
            await Close(WebSocketState.CloseReceived);
            _socket.Dispose();
            if (OnLeave != null) Run(_ => OnLeave?.Invoke(code), default);
        }

        // Handlers run on the SynchronizationContext that created the room, or inline when it had none.
        void Run(Action<JsonElement> handler, JsonElement data)
        {
            if (_context != null) _context.Post(_ => handler(data), null);
            else handler(data);
        }
    }
}
