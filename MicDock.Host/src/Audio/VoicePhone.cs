using PhoneLink.Core;

namespace MicDock.Host.Audio;

/// <summary>
/// A connected phone as the voice pipeline sees it: its own call state, the PC's switches for
/// it and its buffered mic audio.
/// </summary>
public sealed class VoicePhone
{
    private readonly object _filterGate = new();
    private IVoiceFilter? _filter;
    private bool _closed;
    private long _lastAudioMs = -10_000;

    internal VoicePhone(PeerContext peer) => Peer = peer;

    /// <summary>The phone's certificate fingerprint.</summary>
    public string Id => Peer.Fingerprint;

    public string Name => Peer.Name;
    public PeerContext Peer { get; }

    /// <summary>The phone's own call state, as it last reported it.</summary>
    public bool Live { get; internal set; }

    public bool MicChannelOpen { get; internal set; }

    /// <summary>Mic audio arrived in the last 500 ms.</summary>
    public bool Receiving => Environment.TickCount64 - Interlocked.Read(ref _lastAudioMs) < 500;

    /// <summary>The mixer drains this phone's audio but does not let it through.</summary>
    public bool Muted { get; internal set; }

    /// <summary>Voice cleanup is on for this phone.</summary>
    public bool Ai { get; internal set; }

    /// <summary>The PC sound is going to the phone's speaker channel.</summary>
    public bool SpeakerOn { get; internal set; }

    /// <summary>Buffered audio plus the cleanup filter's latency.</summary>
    public int DelayMs => Buffer.DepthMs + (Volatile.Read(ref _filter)?.LatencyMs ?? 0);

    /// <summary>Level of the phone's last mixed block, cleanup included, in dBFS.</summary>
    public float LevelDb { get; internal set; } = -90f;

    /// <summary>The phone's mic audio at 48 kHz, waiting for the mixer.</summary>
    public JitterBuffer Buffer { get; } = new();

    /// <summary>Notes that audio arrived; true when the phone was not receiving before.</summary>
    internal bool MarkReceived()
    {
        var was = Receiving;
        Interlocked.Exchange(ref _lastAudioMs, Environment.TickCount64);
        return !was;
    }

    /// <summary>Runs the cleanup filter, if any, on one block (audio thread).</summary>
    internal void Clean(Span<float> block)
    {
        lock (_filterGate)
            _filter?.Process(block);
    }

    internal void ResetFilter()
    {
        lock (_filterGate)
            _filter?.Reset();
    }

    /// <summary>
    /// Installs <paramref name="filter"/> (null removes it). A filter that arrives after cleanup
    /// was turned off again, or after the phone left, is disposed instead.
    /// </summary>
    internal void SetFilter(IVoiceFilter? filter)
    {
        IVoiceFilter? old;
        lock (_filterGate)
        {
            if (filter is not null && (_closed || !Ai))
                old = filter;
            else
            {
                old = _filter;
                _filter = filter;
            }
        }

        old?.Dispose();
    }

    /// <summary>The phone left: its filter goes and no new one is taken.</summary>
    internal void Close()
    {
        lock (_filterGate)
            _closed = true;
        SetFilter(null);
    }
}

/// <summary>A phone whose link ended, shown as reconnecting until it returns or expires.</summary>
/// <param name="WasLive">It was in a call when the link ended.</param>
public sealed record LostPhone(string Id, string Name, bool WasLive, DateTimeOffset LostAt);
