// Engine stand-in (not Godot): ENet and DTLS types; for now they only compile and fail softly (no UDP yet).
using Godot.Collections;

namespace Godot;

public class PacketPeer : GodotObject
{
    public byte[] GetPacket() => [];
}

public class ENetPacketPeer : PacketPeer
{
    public const int FlagReliable = 1, FlagUnreliableFragment = 8;
    public bool IsActive() => false;
    public Error Send(int channel, byte[] packet, int flags) => Error.Failed;
    public void PeerDisconnectNow(int data = 0) { }
    public void PingInterval(int pingInterval) { }
    public void SetTimeout(int timeout, int timeoutMin, int timeoutMax) { }
}

public class ENetConnection : GodotObject
{
    public enum EventType : long { Error = -1, None = 0, Connect = 1, Disconnect = 2, Receive = 3 }
    public Error CreateHost(int maxPeers = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0) => Error.Failed;
    public Error CreateHostBound(string bindAddress, int bindPort, int maxPeers = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0) => Error.Failed;
    public ENetPacketPeer ConnectToHost(string address, int port, int channels = 0, int data = 0) => null!;
    public Error DtlsClientSetup(string hostname, TlsOptions clientOptions = null!) => Error.Failed;
    public Error DtlsServerSetup(TlsOptions serverOptions) => Error.Failed;
    /// <summary>Event type, peer, data and channel of the next event: always none.</summary>
    public Array Service(int timeout = 0) => new([(long)EventType.None, default(Variant), 0, 0]);
    public int GetLocalPort() => 0;
    public void Flush() { }
    public void Destroy() { }
}

public class X509Certificate : GodotObject
{
    public Error Load(string path) => Error.Failed;
}

public class CryptoKey : GodotObject
{
    public Error Load(string path, bool publicOnly = false) => Error.Failed;
}

public class TlsOptions : GodotObject
{
    public static TlsOptions Client(X509Certificate trustedChain = null!, string commonNameOverride = "") => new();
    public static TlsOptions Server(CryptoKey key, X509Certificate certificate) => new();
}
