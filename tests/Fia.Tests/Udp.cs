using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

namespace Fia.Tests;

/// <summary>The server stand-in with the UDP gateway in front of it.</summary>
public sealed class Gateway : IDisposable
{
    /// <summary>
    /// Three-second rounds let the bot match in BotPlaysOverUdp finish within the client's time
    /// limit.
    /// </summary>
    public readonly Run.Server Server = new("--round-seconds=3");
    public readonly int Port = Run.FreePort(System.Net.Sockets.ProtocolType.Udp);
    readonly Process _process;
    public readonly string Ready;

    public Gateway()
    {
        _process = Run.StartClient("--scene res://UdpGateway.tscn", $"--backend={Server.Url} --udp-port={Port}");
        // The gateway's first output line is read here, so construction blocks until the gateway
        // reports that it is ready.
        Ready = _process.StandardOutput.ReadLine();
    }

    public void Dispose() { _process.Kill(true); _process.WaitForExit(); Server.Dispose(); }
}

public class Udp(Gateway gateway) : IClassFixture<Gateway>
{
    string Endpoints => $"--server={gateway.Server.Url} --udp=enet://127.0.0.1:{gateway.Port}";

    [Fact]
    public void GatewayRelaysTwoClientsOverUdp()
    {
        Assert.Equal($"FIA_UDP_GATEWAY ready port={gateway.Port} dtls=False", gateway.Ready);
        var (code, output) = Run.Client("--scene res://UdpTransportVerification.tscn", Endpoints);
        // Both verification clients connect over ENet/UDP through the gateway.
        Assert.Contains("PASS UDP transport=ENet/UDP+ENet/UDP ", output);
        Assert.Equal(0, code);
        (code, output) = Run.Client("--scene res://UdpTransportVerification.tscn", Endpoints + " --mixed");
        Assert.Contains("PASS UDP transport=ENet/UDP+WebSocket ", output);
        Assert.Equal(0, code);
    }

    [Fact]
    public void EncryptedEndpointIsRefusedWithoutDtls()
    {
        var (code, output) = Run.Client("--scene res://UdpTransportVerification.tscn", Endpoints.Replace("enet://", "enets://") + " --expect-connect-failure");
        Assert.Contains("PASS UDP rejected untrusted endpoint", output);
        Assert.Equal(0, code);
    }

    [Fact]
    public void BotPlaysOverUdp()
    {
        var (code, output) = Run.Client("", "--bot=attack --create --ai-count=1 " + Endpoints);
        Assert.Contains("FIA_TRANSPORT ENet/UDP", output);
        Assert.Contains("FIA_FINISHED", output);
        Assert.Equal(0, code);
    }

    [Fact]
    public void WireMessagesKeepTheirLimits()
    {
        var message = UdpWire.Decode(UdpWire.Encode("input", new { seq = 7 }, 2, 3));
        // The type, the payload, the epoch 2 and the sequence 3 all come back unchanged, with
        // epoch and sequence as longs.
        Assert.Equal(("input", 7, 2L, 3L), (message.type, message.data.GetProperty("seq").GetInt32(), message.epoch, message.sequence));
        // A payload of MaxBytes characters together with its message framing exceeds MaxBytes, so
        // encoding it is refused.
        Assert.Throws<InvalidDataException>(() => UdpWire.Encode("big", new string('x', UdpWire.MaxBytes)));
        // The second argument to Decode lowers the accepted size, so a message carrying 9000
        // characters is refused at 8192.
        Assert.Throws<InvalidDataException>(() => UdpWire.Decode(UdpWire.Encode("big", new string('x', 9000)), 8192));
        var other = JsonSerializer.SerializeToUtf8Bytes(new UdpMessage { version = 2, type = "x", data = JsonSerializer.SerializeToElement(0) });
        using var compressed = new MemoryStream();
        using (var brotli = new System.IO.Compression.BrotliStream(compressed, System.IO.Compression.CompressionLevel.Fastest, true)) brotli.Write(other);
        // A well-formed Brotli-compressed message whose version field is 2 is still refused.
        Assert.Throws<InvalidDataException>(() => UdpWire.Decode(compressed.ToArray()));
    }
}
