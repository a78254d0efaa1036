using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;

namespace PhoneLink.Core;

/// <summary>A frame or stream that breaks the wire format; the link that sent it is closed.</summary>
public sealed class FramingException(string message) : Exception(message);

/// <summary>One frame as it travelled: channel, <see cref="FrameType"/> and payload.</summary>
public readonly record struct LinkFrame(byte Channel, byte Type, ReadOnlyMemory<byte> Payload);

/// <summary>
/// Frames over an authenticated TLS stream: channel byte, type byte, big-endian uint32 payload
/// length, payload. Writes are serialized; one reader at a time.
/// </summary>
public sealed class LinkConnection : IDisposable
{
    /// <summary>
    /// 1 MiB (1,048,576 bytes), checked both when sending and when reading.
    /// </summary>
    public const int MaxPayload = 1 << 20;
    private readonly TcpClient _tcp;
    private readonly SslStream _ssl;
    private readonly SemaphoreSlim _write = new(1, 1);
    /// <summary>
    /// This header buffer is shared, which is why only one ReadAsync may run at a time.
    /// </summary>
    private readonly byte[] _header = new byte[6];
    private int _disposed;

    public LinkConnection(TcpClient tcp, SslStream ssl, byte[] peerCert)
    {
        _tcp = tcp; _ssl = ssl;
        PeerCertificate = peerCert;
        PeerFingerprint = DeviceIdentity.FingerprintOf(peerCert);
        RemoteEndPoint = tcp.Client.RemoteEndPoint as IPEndPoint;
    }

    public byte[] PeerCertificate { get; }
    public string PeerFingerprint { get; }
    public IPEndPoint? RemoteEndPoint { get; }

    public async Task SendAsync(byte channel, byte type, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        if (payload.Length > MaxPayload) throw new FramingException($"Payload of {payload.Length} bytes is over the limit");
        // Header and payload go out as one buffer in one write, so concurrent senders never
        // interleave. A 10-byte payload makes a 16-byte frame with length bytes 00 00 00 0A.
        var frame = new byte[6 + payload.Length];
        frame[0] = channel; frame[1] = type;
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(2), (uint)payload.Length);
        payload.Span.CopyTo(frame.AsSpan(6));
        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _ssl.WriteAsync(frame, ct).ConfigureAwait(false);
            await _ssl.FlushAsync(ct).ConfigureAwait(false);
        }
        finally { _write.Release(); }
    }

    public Task SendJsonAsync(object message, CancellationToken ct = default) =>
        SendAsync(Channels.Control, FrameType.Json, JsonSerializer.SerializeToUtf8Bytes(message), ct);

    /// <summary>The next frame, or null when the peer closed the stream.</summary>
    public async Task<LinkFrame?> ReadAsync(CancellationToken ct = default)
    {
        if (!await FillAsync(_header, ct).ConfigureAwait(false)) return null;
        var type = _header[1];
        // An unknown type throws and closes the link, because the rest of the stream can no longer
        // be trusted to line up.
        if (type is not (FrameType.Json or FrameType.Ping or FrameType.Pong or FrameType.VideoConfig
            or FrameType.VideoFrame or FrameType.AudioConfig or FrameType.AudioFrame))
            throw new FramingException($"Unknown frame type 0x{type:X2}");
        var len = BinaryPrimitives.ReadUInt32BigEndian(_header.AsSpan(2));
        // The length is checked before allocating, so a bad header cannot request a huge buffer.
        if (len > MaxPayload) throw new FramingException($"Frame of {len} bytes is over the limit");
        var payload = new byte[len];
        if (!await FillAsync(payload, ct).ConfigureAwait(false)) throw new FramingException("Stream ended inside a frame");
        return new LinkFrame(_header[0], type, payload);
    }

    private async Task<bool> FillAsync(byte[] buf, CancellationToken ct)
    {
        var got = 0;
        while (got < buf.Length)
        {
            var n = await _ssl.ReadAsync(buf.AsMemory(got), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // End of stream at a frame boundary is a clean close. End of stream mid-frame is a
                // framing error.
                if (got == 0) return false;
                throw new FramingException("Stream ended inside a frame");
            }
            got += n;
        }
        return true;
    }

    public void Dispose()
    {
        // The keep-alive timer, Unpair and EndLink may all dispose, possibly at once. Only the
        // first call does the work.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        // An SSL dispose error is swallowed so the socket still closes.
        try { _ssl.Dispose(); } catch { }
        _tcp.Dispose();
    }
}
