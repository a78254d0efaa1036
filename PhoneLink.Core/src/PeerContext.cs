using System.Net;
using System.Threading.Channels;

namespace PhoneLink.Core;

/// <summary>A connected, paired phone as the modules see it.</summary>
public sealed class PeerContext
{
    private readonly LinkConnection _conn;

    internal PeerContext(LinkConnection conn, string name, string model, string appVersion)
    {
        _conn = conn;
        Name = name; Model = model; AppVersion = appVersion;
        // adb reverse delivers a phone on USB from this PC's own loopback.
        Transport = conn.RemoteEndPoint is { } ep && IPAddress.IsLoopback(ep.Address) ? LinkTransport.Usb : LinkTransport.Wifi;
    }

    public string Fingerprint => _conn.PeerFingerprint;
    public string Name { get; }
    public string Model { get; }
    public string AppVersion { get; }
    public LinkTransport Transport { get; }

    internal LinkConnection Connection => _conn;

    /// <summary>Sends a JSON message (an object with a "type") on the control channel.</summary>
    public Task SendJsonAsync(object message, CancellationToken ct = default) => _conn.SendJsonAsync(message, ct);
}

/// <summary>
/// A numbered media channel the phone opened by name. Reads end (null) once either side closes it.
/// </summary>
public sealed class LinkChannel
{
    private readonly Channel<LinkFrame> _in = Channel.CreateUnbounded<LinkFrame>(new UnboundedChannelOptions { SingleReader = true });
    private int _closed;

    internal LinkChannel(PeerContext peer, byte id, string name) { Peer = peer; Id = id; Name = name; }

    public byte Id { get; }
    public string Name { get; }
    public PeerContext Peer { get; }
    public bool IsClosed => _closed != 0;

    public async ValueTask<LinkFrame?> ReadAsync(CancellationToken ct = default)
    {
        try { return await _in.Reader.ReadAsync(ct).ConfigureAwait(false); }
        catch (ChannelClosedException) { return null; }
    }

    public Task SendAsync(byte frameType, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        if (IsClosed) throw new InvalidOperationException($"Channel {Name} is closed");
        return Peer.Connection.SendAsync(Id, frameType, payload, ct);
    }

    /// <summary>Closes this side and tells the phone.</summary>
    public void Close()
    {
        if (!MarkClosed()) return;
        _ = Peer.SendJsonAsync(new { type = "channel.close", id = Id }).ContinueWith(_ => { }, TaskScheduler.Default);
    }

    internal void Deliver(LinkFrame frame) => _in.Writer.TryWrite(frame);

    /// <summary>Ends reads without telling the phone (it closed the channel, or the link ended).</summary>
    internal bool MarkClosed()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return false;
        _in.Writer.TryComplete();
        return true;
    }
}
