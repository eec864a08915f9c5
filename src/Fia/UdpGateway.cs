/*
 * Godot node that accepts ENet clients, over DTLS when a certificate and key are given, and relays
 * each one to a loopback backend through its own GameConnection. _Process services the host,
 * rate-limits and checks each command, starts Join on the first connect command, and forwards
 * inputs and allowed commands to the backend without awaiting. Backend callbacks fill each
 * session's reliable queue and snapshot slot under Session.Gate. Later in the same _Process, those
 * are drained to the peer, and failed or never-joined sessions are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace Fia;

public partial class UdpGateway : Node
{
    /// <summary>
    /// Handlers and error paths mark trouble by setting Failed; the session is then removed at the
    /// next _Process pass.
    /// </summary>
    private sealed class Session
    {
        public ENetPacketPeer? Peer;public GameConnection Backend=new(){AllowUdpDiscovery=false};public readonly object Gate=new();
        /// <summary>
        /// Epoch counts backend welcomes and tags each reliable item. Sequence keeps rising across
        /// epochs, so every snapshot sent is numbered above the last.
        /// </summary>
        public string? Snapshot;public long Epoch;public long Sequence;public Queue<(string Type,string Data,long Epoch)> Reliable=new();public bool Joining;public bool Removed;public bool Failed;
        /// <summary>
        /// Window and Messages form a one-second rate window. LastInput starts at -1 so an input
        /// with seq 0 is forwarded.
        /// </summary>
        public int Messages;public ulong Window=Time.GetTicksMsec();public long LastInput=-1;public ulong Created=Time.GetTicksMsec();
    }
    private readonly ENetConnection _host=new();private readonly Dictionary<ulong,Session> _sessions=new();private string _backend="";
    public override void _Ready()
    {
        try
        {
            _backend=Arg("--backend","ws://127.0.0.1:2604"); if(!new Uri(_backend).IsLoopback)throw new InvalidOperationException("Gateway backend must be local");
            var bind=Arg("--udp-bind","127.0.0.1");var cert=Arg("--udp-cert");var key=Arg("--udp-key");
            if(bind!="127.0.0.1" && (cert.Length==0 || key.Length==0))throw new InvalidOperationException("Public UDP listener requires DTLS certificate and key");
            if((cert.Length==0)!=(key.Length==0))throw new InvalidOperationException("Both DTLS files required");
            // Allows up to 80 peers on three channels. A malformed port makes int.Parse throw,
            // which the catch turns into exit code 1.
            UdpGameTransport.Check(_host.CreateHostBound(bind,int.Parse(Arg("--udp-port","2605")),80,3));
            if(cert.Length>0){var c=new X509Certificate();var k=new CryptoKey();UdpGameTransport.Check(c.Load(cert));UdpGameTransport.Check(k.Load(key));UdpGameTransport.Check(_host.DtlsServerSetup(TlsOptions.Server(k,c)));}
            GD.Print($"FIA_UDP_GATEWAY ready port={_host.GetLocalPort()} dtls={cert.Length>0}");
        }catch(Exception e){GD.PushError(e.Message);GetTree().Quit(1);}
    }
    public override void _Process(double delta)
    {
        for(var step=0;step<2048;step++)
        {
            var evt=_host.Service();var type=(ENetConnection.EventType)(int)evt[0];if(type==ENetConnection.EventType.None)break;
            if(type==(ENetConnection.EventType)(-1)){GetTree().Quit(1);return;}
            var peer=evt[1].As<ENetPacketPeer>();var id=peer.GetInstanceId();
            if(type==ENetConnection.EventType.Connect)
            {
                peer.PingInterval(1000);peer.SetTimeout(8,3000,10000);
                // Sessions are keyed by the peer's instance id, so later Receive and Disconnect
                // events find the same session.
                _sessions[id]=new Session{Peer=peer};
            }
            else if(type==ENetConnection.EventType.Disconnect)Remove(id);
            else if(type==ENetConnection.EventType.Receive && _sessions.TryGetValue(id,out var s))
            {
                try
                {
                    // Uses fixed one-second windows: the 121st message within 1000 ms of the
                    // window start fails the session.
                    var now=Time.GetTicksMsec();if(now-s.Window>=1000){s.Window=now;s.Messages=0;}if(++s.Messages>120)throw new InvalidOperationException("UDP command rate exceeded");
                    // Both the packet bytes and the data's JSON text are capped at 4096.
                    var packet=peer.GetPacket();if(packet.Length>4096)throw new InvalidOperationException("UDP command too large");
                    var command=UdpWire.Decode(packet,8192);
                    if(command.data.GetRawText().Length>4096)throw new InvalidOperationException("UDP command too large");
                    // Only the first connect on channel 0 starts Join, which runs unawaited, and
                    // everything else is ignored until the backend connects. A further connect
                    // after that matches no allowed command and fails the session.
                    if(command.type=="connect" && (int)evt[3]==0 && !s.Joining)
                    {s.Joining=true;_=Join(s,command.data);continue;}
                    if(!s.Backend.Connected)continue;
                    if(command.type=="inputs" && (int)evt[3]==1)
                    {
                        if(command.data.ValueKind!=JsonValueKind.Array || command.data.GetArrayLength()>3)throw new InvalidOperationException("Invalid input history");
                        foreach(var input in command.data.EnumerateArray())
                        {
                            // Clients resend their last three inputs, so only seq values above
                            // LastInput go on: after [5, 6, 7], a packet [6, 7, 8] forwards only
                            // 8. A missing or non-numeric seq throws and fails the session.
                            var seq=input.GetProperty("seq").GetInt64();if(seq>s.LastInput){s.LastInput=seq;_=Forward(s,"input",input);}
                        }
                        continue;
                    }
                    // Lobby and game commands are accepted only on channel 0; any other command or
                    // channel fails the session.
                    if((int)evt[3]==0 && command.type is "useItem" or "prepare" or "ai" or "character" or "randomMap" or "team" or "back" or "map" or "start" or "training")
                        _=Forward(s,command.type,command.data);
                    else throw new InvalidOperationException("Invalid UDP channel or command");
                }
                catch{s.Failed=true;}
            }
        }
        // Copied because Remove changes the dictionary.
        foreach(var kv in _sessions.ToArray())
        {
            // Also removes a session whose backend has not connected within 10 seconds of
            // creation.
            var s=kv.Value;if(s.Failed||(!s.Backend.Connected&&Time.GetTicksMsec()-s.Created>10000)){Remove(kv.Key);continue;}
            lock(s.Gate)
            {
                while(s.Reliable.Count>0)
                {
                    var item=s.Reliable.Dequeue();
                    // Notices are stored as plain text and sent as a JSON string; other types are
                    // parsed back from their raw JSON.
                    var data=item.Type=="notice"?JsonSerializer.SerializeToElement(item.Data):JsonSerializer.Deserialize<JsonElement>(item.Data);
                    Send(s,item.Type,data,0,(int)ENetPacketPeer.FlagReliable,item.Epoch,0);
                }
                // Only the newest snapshot is sent, unreliably on channel 2; ones overwritten
                // between frames are never sent.
                if(s.Snapshot!=null){Send(s,"snapshot",JsonSerializer.Deserialize<JsonElement>(s.Snapshot),2,(int)ENetPacketPeer.FlagUnreliableFragment,s.Epoch,++s.Sequence);s.Snapshot=null;}
            }
        }
        _host.Flush();
    }
    async Task Join(Session s,JsonElement request)
    {
        try
        {
            if(request.GetProperty("version").GetInt32()!=Protocol.Version)throw new InvalidOperationException("Version mismatch");
            // Missing or null fields take the fallback; a non-string value throws and fails the
            // session.
            string Field(string key,string fallback="")=>request.TryGetProperty(key,out var v)?v.GetString()??fallback:fallback;
            s.Backend.Token=Field("token");
            // A welcome starts a new epoch and drops the old epoch's pending snapshot. With 64
            // items already queued, the next one fails the session, and events after Remove are
            // ignored.
            s.Backend.RawReceived+=(type,data)=>{lock(s.Gate){if(s.Removed)return;if(type=="snapshot"){s.Snapshot=data;return;}if(type=="welcome"){s.Epoch++;s.Snapshot=null;}if(s.Reliable.Count>=64){s.Failed=true;return;}s.Reliable.Enqueue((type,data,s.Epoch));}};
            s.Backend.Closed+=_=>s.Failed=true;
            var mode=Field("mode","quick");
            if(mode=="training")await s.Backend.ConnectTraining(_backend,Field("course"),request.GetProperty("stage").GetInt32());
            else if(mode is "create" or "join" or "quick")await s.Backend.Connect(_backend,Field("name"),mode,Field("roomId"),Field("title"),Field("mapKey"));
            else throw new InvalidOperationException("Invalid join mode");
            // Remove may run while the connect is pending; a backend that has just connected is
            // then closed here.
            if(s.Removed)await s.Backend.Disconnect();
        }
        catch{s.Failed=true;}
    }
    async Task Forward(Session s,string type,JsonElement data)
    {try{await s.Backend.SendMessage(type,Value(data));}catch{s.Failed=true;}}
    /// <summary>
    /// Converts JSON into dictionaries, arrays and primitives for SendMessage. Integers that fit
    /// become long and other numbers double, so 3 becomes 3L and 2.5 stays 2.5.
    /// </summary>
    static object? Value(JsonElement value)=>value.ValueKind switch
    {
        JsonValueKind.Object=>value.EnumerateObject().ToDictionary(p=>p.Name,p=>Value(p.Value)),
        JsonValueKind.Array=>value.EnumerateArray().Select(Value).ToArray(),
        JsonValueKind.String=>value.GetString(),
        JsonValueKind.True=>true,
        JsonValueKind.False=>false,
        JsonValueKind.Number=>value.TryGetInt64(out var n)?n:value.GetDouble(),
        _=>null
    };
    /// <summary>
    /// A failed send marks the session instead of throwing, so removal happens on the next pass.
    /// </summary>
    static void Send(Session s,string type,object? data,int channel,int flags,long epoch,long sequence)
    {try{if(s.Peer!.Send(channel,UdpWire.Encode(type,data,epoch,sequence),flags)!=Error.Ok)s.Failed=true;}catch{s.Failed=true;}}
    void Remove(ulong id){
        // Removed is set under the lock so later backend events are dropped; the backend
        // disconnect is not awaited.
        if(!_sessions.Remove(id,out var s))return;lock(s.Gate){s.Removed=true;}if(s.Peer!.IsActive())s.Peer.PeerDisconnectNow();_=s.Backend.Disconnect();
    }
    public override void _ExitTree(){foreach(var id in _sessions.Keys.ToArray())Remove(id);_host.Destroy();_host.Dispose();}
    /// <summary>
    /// Returns the text after "key=" from the first matching user argument, or the fallback when
    /// none matches; for example, "--udp-port=3000" gives "3000".
    /// </summary>
    internal static string Arg(string key,string fallback="")=>OS.GetCmdlineUserArgs().FirstOrDefault(a=>a.StartsWith(key+"="))?[(key.Length+1)..]??fallback;
}
