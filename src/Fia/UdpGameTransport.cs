/*
 * Client end of a UDP game link over ENet, DTLS-encrypted unless the endpoint is loopback. Connect
 * checks the endpoint, sets up the host and peer, starts a background worker thread and waits for
 * the server's welcome. The worker services ENet, sends the join request once the link opens, and
 * sorts packets into a control queue and a newest-snapshot slot. It also sends whatever Send
 * queued. Poll runs on the caller's thread and turns that state into Received and Closed events,
 * with data crossing threads through concurrent queues and Interlocked-swapped fields.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Concurrent;
using Godot;

namespace Fia;

public sealed class UdpGameTransport : IDisposable
{
    /// <summary>
    /// Continuations run asynchronously so the awaiting Connect does not resume inline on the
    /// worker thread when a welcome completes this.
    /// </summary>
    readonly TaskCompletionSource _joined = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly ConcurrentQueue<(string Type, object Value, int Channel, int Flags)> _outgoing = new();
    readonly ConcurrentQueue<UdpMessage> _incoming = new();
    readonly System.Collections.Generic.Queue<System.Text.Json.JsonElement> _recentInputs = new();
    ENetConnection? _host; ENetPacketPeer? _peer; UdpMessage? _latest; Thread? _worker; volatile bool _stop;
    /// <summary>
    /// _deliveredEpoch is the epoch of the last welcome Poll raised; a snapshot is raised only when
    /// its epoch matches.
    /// </summary>
    string? _failure; long _deliveredEpoch; object? _joinRequest;
    long _epoch; long _sequence;
    public bool Connected{get;private set;}
    public event Action<string,string>? Received;
    public event Action<string>? Closed;
    public async Task Connect(string endpoint,string caFile,object join)
    {
        // The port must be explicit: without one, Uri reports -1 for these schemes and the check
        // fails.
        var uri=new Uri(endpoint); if((uri.Scheme!="enet" && uri.Scheme!="enets") || uri.Port<1) throw new ArgumentException("Expected enets://host:port");
        if(uri.Scheme=="enet" && !uri.IsLoopback) throw new ArgumentException("Unencrypted ENet is loopback-test only");
        // One peer and three channels: 0 carries reliable control, 1 inputs, and 2 the gateway's
        // snapshots.
        _host=new ENetConnection(); Check(_host.CreateHost(1,3));
        if(uri.Scheme=="enets") {X509Certificate? ca=null; if(caFile.Length>0){ca=new X509Certificate();Check(ca.Load(caFile));} Check(_host.DtlsClientSetup(uri.Host,TlsOptions.Client(ca)));}
        _joinRequest=join; _peer=_host.ConnectToHost(uri.Host,uri.Port,3); if(_peer==null) throw new InvalidOperationException("UDP connect failed");
        // Lenient timeouts cover the handshake; a welcome tightens them.
        _peer.PingInterval(1000); _peer.SetTimeout(32,15000,30000);
        _worker=new Thread(Run){IsBackground=true,Name="FIA ENet"}; _worker.Start();
        // Throws TimeoutException after 20 seconds, or rethrows the worker's error if the worker
        // failed first.
        await _joined.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }
    void Run()
    {
        try
        {
            while(!_stop)
            {
                // At most 256 events per pass, so queued sends and Flush still run under heavy
                // inbound traffic.
                for(var i=0;i<256;i++)
                {
                    var evt=_host!.Service();var type=(ENetConnection.EventType)(int)evt[0];if(type==ENetConnection.EventType.None)break;
                    if(type==(ENetConnection.EventType)(-1) || type==ENetConnection.EventType.Disconnect)throw new InvalidOperationException("UDP disconnected");
                    // A Connect event carries no packet; the join request goes out reliably on
                    // channel 0 as soon as the link opens.
                    if(type==ENetConnection.EventType.Connect){SendPacket("connect",_joinRequest!,0,(int)ENetPacketPeer.FlagReliable);continue;}
                    var packet=evt[1].As<ENetPacketPeer>().GetPacket();var message=UdpWire.Decode(packet,UdpWire.MaxBytes);
                    if(message.type=="welcome")
                    {
                        // Welcome epochs must rise, so a repeated or stale welcome is ignored. A
                        // new one resets the snapshot sequence, and only the first completes
                        // _joined.
                        if(message.epoch<=_epoch)continue;
                        if(message.data.GetProperty("version").GetInt32()!=Protocol.Version)throw new InvalidOperationException("Game protocol mismatch");
                        _peer!.SetTimeout(8,3000,10000);_epoch=message.epoch;_sequence=0;Connected=true;_incoming.Enqueue(message);_joined.TrySetResult();
                    }
                    else if(message.type=="snapshot" && message.epoch==_epoch && message.sequence>_sequence)
                    {
                        // Only newer snapshots of the current epoch replace the slot. With
                        // sequence 10 stored, a late 9 is dropped and 11 replaces it, even if Poll
                        // never saw 10.
                        _sequence=message.sequence;Interlocked.Exchange(ref _latest,message);
                    }
                    else if(message.type=="notice")_incoming.Enqueue(message);
                    else if(message.type=="closed")throw new InvalidOperationException("UDP session closed");
                    // More than 64 welcomes and notices that Poll has not taken ends the session.
                    if(_incoming.Count>64)throw new InvalidOperationException("UDP control queue exceeded");
                }
                while(_outgoing.TryDequeue(out var item))SendPacket(item.Type,item.Value,item.Channel,item.Flags);
                _host!.Flush();Thread.Sleep(2);
            }
        }
        catch(Exception error){_failure=error.Message;_joined.TrySetException(error);}
        finally{Connected=false;if(_peer?.IsActive()==true)_peer.PeerDisconnectNow();_peer=null;_host?.Destroy();_host?.Dispose();_host=null;}
    }
    public void Poll()
    {
        while(_incoming.TryDequeue(out var message))
        {
            if(message.type=="welcome"){_deliveredEpoch=message.epoch;Received?.Invoke("welcome",message.data.GetRawText());}
            else if(message.type=="notice")Received?.Invoke("notice",message.data.GetString()??"");
        }
        // A snapshot whose epoch's welcome has not been raised yet is discarded.
        var latest=Interlocked.Exchange(ref _latest,null);if(latest!=null && latest.epoch==_deliveredEpoch)Received?.Invoke("snapshot",latest.data.GetRawText());
        var failure=Interlocked.Exchange(ref _failure,null);if(failure!=null)Closed?.Invoke(failure);
    }
    /// <summary>
    /// Sends made before Connected are dropped. Each input goes unreliably on channel 1 together
    /// with up to two earlier ones, so a lost packet is covered by the next: after inputs a, b, c,
    /// d the packet carries [b, c, d]. Other types go reliably on channel 0.
    /// </summary>
    public Task Send(string type,object? value=null)
    {
        if(!Connected)return Task.CompletedTask;
        if(type=="input")
        {
            _recentInputs.Enqueue(System.Text.Json.JsonSerializer.SerializeToElement(value));
            while(_recentInputs.Count>3)_recentInputs.Dequeue();
            _outgoing.Enqueue(("inputs",_recentInputs.ToArray(),1,0));
        }
        else _outgoing.Enqueue((type,value!,0,(int)ENetPacketPeer.FlagReliable));
        if(_outgoing.Count>128)throw new InvalidOperationException("UDP outgoing queue exceeded");return Task.CompletedTask;
    }
    void SendPacket(string type,object value,int channel,int flags){if(_peer!=null)Check(_peer.Send(channel,UdpWire.Encode(type,value,0,0),flags));}
    /// <summary>
    /// With a worker, its finally block tears down the peer and host, waited on for up to 2
    /// seconds; without one, the host is destroyed here.
    /// </summary>
    public void Dispose(){_stop=true;if(_worker!=null){_worker.Join(2000);_worker=null;}else{_host?.Destroy();_host?.Dispose();_host=null;}Connected=false;}
    internal static void Check(Error error){if(error!=Error.Ok)throw new InvalidOperationException(error.ToString());}
}
