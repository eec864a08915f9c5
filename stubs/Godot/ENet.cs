// Engine stand-in (not Godot): ENet over plain UDP datagrams on this machine (connect, data on channels, pings, timeouts,
// disconnect); no ENet wire protocol, no retransmission, no fragmentation (packets over 60000 bytes fail), no DTLS.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Array = Godot.Collections.Array;

namespace Godot;

public class PacketPeer : GodotObject
{
    internal byte[] Packet = [];
    /// <summary>The packet of the last Receive event that Service returned for this peer.</summary>
    public byte[] GetPacket() => Packet;
}

public class ENetPacketPeer : PacketPeer
{
    public const long FlagReliable = 1, FlagUnreliableFragment = 8;
    internal ENetConnection? Host;
    internal IPEndPoint Remote = null!;
    internal bool Accepted;
    internal int Ping = 500, TimeoutMax = 30000;
    internal long LastHeard = Environment.TickCount64, LastSent;

    public bool IsActive() => Host != null;
    /// <summary>Sends at once; flags are ignored since loopback datagrams arrive in order.</summary>
    public Error Send(int channel, byte[] packet, int flags) =>
        Host == null || !Accepted || packet.Length > 60000 ? Error.Failed : Host.Emit(this, ENetConnection.Data, channel, packet);
    /// <summary>Tells the other side, which gets a Disconnect event; this side gets none.</summary>
    public void PeerDisconnectNow(int data = 0) { Host?.Emit(this, ENetConnection.Bye, 0, []); Host?.Peers.Remove(Remote); Host = null; }
    public void PingInterval(int pingInterval) => Ping = pingInterval;
    /// <summary>A peer that hears nothing for timeoutMax ms is disconnected.</summary>
    public void SetTimeout(int timeout, int timeoutMin, int timeoutMax) => TimeoutMax = timeoutMax;
}

public class ENetConnection : GodotObject
{
    public enum EventType : long { Error = -1, None = 0, Connect = 1, Disconnect = 2, Receive = 3 }
    // Datagram: 1 byte kind, 1 byte channel, payload.
    internal const byte Hello = 1, Accept = 2, Data = 3, KeepAlive = 4, Bye = 5;
    internal readonly Dictionary<IPEndPoint, ENetPacketPeer> Peers = [];
    readonly Queue<(EventType Type, ENetPacketPeer Peer, int Channel, byte[] Packet)> _events = new();
    readonly byte[] _buffer = new byte[65536];
    Socket? _socket;
    int _maxPeers;

    public Error CreateHost(int maxPeers = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0) =>
        CreateHostBound("127.0.0.1", 0, maxPeers, maxChannels);

    public Error CreateHostBound(string bindAddress, int bindPort, int maxPeers = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0)
    {
        if (_socket != null) return Error.Failed;
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try { socket.Bind(new IPEndPoint(bindAddress == "*" ? IPAddress.Any : Resolve(bindAddress), bindPort)); }
        catch (Exception) { socket.Dispose(); return Error.CantCreate; }
        (_socket, _maxPeers) = (socket, maxPeers);
        return Error.Ok;
    }

    public ENetPacketPeer ConnectToHost(string address, int port, int channels = 0, int data = 0)
    {
        if (_socket == null) return null!;
        var peer = new ENetPacketPeer { Host = this, Remote = new IPEndPoint(Resolve(address), port) };
        Peers[peer.Remote] = peer;
        Emit(peer, Hello, 0, []);
        return peer;
    }

    /// <summary>The stand-in has no DTLS, so secured hosts cannot be set up.</summary>
    public Error DtlsClientSetup(string hostname, TlsOptions clientOptions = null!) => Error.Unavailable;
    public Error DtlsServerSetup(TlsOptions serverOptions) => Error.Unavailable;

    /// <summary>Event type, peer, data and channel of the next event; waits up to timeout ms when there is none.</summary>
    public Array Service(int timeout = 0)
    {
        if (_socket == null) return new([(int)EventType.Error, default(Variant), 0, 0]);
        KeepPeersAlive();
        Drain(0);
        if (_events.Count == 0 && timeout > 0) Drain(timeout);
        if (!_events.TryDequeue(out var e)) return new([(int)EventType.None, default(Variant), 0, 0]);
        e.Peer.Packet = e.Packet;
        return new([(int)e.Type, e.Peer, 0, e.Channel]);
    }

    public int GetLocalPort() => (_socket?.LocalEndPoint as IPEndPoint)?.Port ?? 0;
    public void Flush() { }

    public void Destroy()
    {
        foreach (var peer in Peers.Values.ToList()) peer.PeerDisconnectNow();
        _socket?.Dispose();
        _socket = null;
    }

    internal Error Emit(ENetPacketPeer peer, byte kind, int channel, byte[] payload)
    {
        try { _socket!.SendTo([kind, (byte)channel, .. payload], peer.Remote); }
        catch (SocketException) { return Error.Failed; }
        peer.LastSent = Environment.TickCount64;
        return Error.Ok;
    }

    /// <summary>Pings idle peers (a connecting peer repeats its hello) and drops the ones silent past their timeout.</summary>
    void KeepPeersAlive()
    {
        var now = Environment.TickCount64;
        foreach (var peer in Peers.Values.ToList())
            if (now - peer.LastHeard > peer.TimeoutMax) Drop(peer);
            else if (now - peer.LastSent >= peer.Ping) Emit(peer, peer.Accepted ? KeepAlive : Hello, 0, []);
    }

    void Drop(ENetPacketPeer peer)
    {
        Peers.Remove(peer.Remote);
        peer.Host = null;
        _events.Enqueue((EventType.Disconnect, peer, 0, []));
    }

    /// <summary>Turns every waiting datagram into peer state and queued events.</summary>
    void Drain(int timeout)
    {
        while (_socket!.Poll(timeout * 1000, SelectMode.SelectRead))
        {
            timeout = 0;
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int length;
            try { length = _socket.ReceiveFrom(_buffer, ref from); }
            catch (SocketException) { continue; }
            if (length < 2) continue;
            var remote = (IPEndPoint)from;
            Peers.TryGetValue(remote, out var peer);
            if (peer == null && _buffer[0] == Hello && Peers.Count < _maxPeers)
            {
                peer = new ENetPacketPeer { Host = this, Remote = remote, Accepted = true };
                Peers[remote] = peer;
                _events.Enqueue((EventType.Connect, peer, 0, []));
            }
            if (peer == null) continue;
            peer.LastHeard = Environment.TickCount64;
            switch (_buffer[0])
            {
                case Hello: Emit(peer, Accept, 0, []); break;
                case Accept when !peer.Accepted:
                    peer.Accepted = true;
                    _events.Enqueue((EventType.Connect, peer, 0, []));
                    break;
                case Data: _events.Enqueue((EventType.Receive, peer, _buffer[1], _buffer[2..length])); break;
                case Bye: Drop(peer); break;
            }
        }
    }

    static IPAddress Resolve(string address) => IPAddress.TryParse(address, out var ip) ? ip :
        Dns.GetHostAddresses(address).First(a => a.AddressFamily == AddressFamily.InterNetwork);
}

public class X509Certificate : GodotObject
{
    /// <summary>Only checks that the file exists: the stand-in never uses certificates.</summary>
    public Error Load(string path) => System.IO.File.Exists(ProjectSettings.GlobalizePath(path)) ? Error.Ok : Error.FileNotFound;
}

public class CryptoKey : GodotObject
{
    /// <summary>Only checks that the file exists: the stand-in never uses keys.</summary>
    public Error Load(string path, bool publicOnly = false) => System.IO.File.Exists(ProjectSettings.GlobalizePath(path)) ? Error.Ok : Error.FileNotFound;
}

public class TlsOptions : GodotObject
{
    public static TlsOptions Client(X509Certificate trustedChain = null!, string commonNameOverride = "") => new();
    public static TlsOptions Server(CryptoKey key, X509Certificate certificate) => new();
}
