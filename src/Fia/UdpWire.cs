/*
 * Defines the UDP message envelope and converts it to and from Brotli-compressed JSON. Encode
 * wraps the type and payload with epoch and sequence numbers, serializes them and compresses the
 * result. Decode caps both the compressed and the expanded size, then rejects any version other
 * than 1.
 */
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Fia;

public sealed class UdpMessage
{
    public int version { get; set; } = 1;
    public string type { get; set; } = "";
    public JsonElement data { get; set; }
    public long epoch { get; set; }
    public long sequence { get; set; }
}

public static class UdpWire
{
    /// <summary>
    /// Equals 4 MiB; Encode applies it to the uncompressed JSON, and Decode uses it as the default
    /// limit.
    /// </summary>
    public const int MaxBytes = 4194304;
    public static byte[] Encode(string type, object data, long epoch = 0, long sequence = 0)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(new UdpMessage {
            type = type,
            data = JsonSerializer.SerializeToElement(data),
            epoch = epoch,
            sequence = sequence
        });
        if (plain.Length > MaxBytes) throw new InvalidDataException("UDP message too large");
        using var compressed = new MemoryStream();
        // The stream is left open so compressed is still usable, and disposing brotli flushes it
        // before ToArray.
        using (var brotli = new BrotliStream(compressed, CompressionLevel.Fastest, true)) brotli.Write(plain, 0, plain.Length);
        return compressed.ToArray();
    }

    public static UdpMessage Decode(byte[] packet, int limit = MaxBytes)
    {
        if (packet.Length > limit) throw new InvalidDataException("UDP packet too large");
        using var source = new MemoryStream(packet);
        using var brotli = new BrotliStream(source, CompressionMode.Decompress);
        using var plain = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = brotli.Read(chunk, 0, chunk.Length)) > 0)
        {
            // Checks the limit before each 4096-byte chunk is added, so a small packet that
            // expands too far is rejected partway through.
            if (plain.Length + read > limit) throw new InvalidDataException("UDP expanded message too large");
            plain.Write(chunk, 0, read);
        }
        var message = JsonSerializer.Deserialize<UdpMessage>(plain.ToArray()) ?? throw new InvalidDataException("Empty UDP message");
        // A message that omits version keeps the initializer's value of 1 and passes this check.
        if (message.version != 1) throw new InvalidDataException("UDP protocol mismatch");
        return message;
    }
}
