/*
 * Pushed chunks are queued under one lock and handed to Read in arrival order. `_depth` tracks the
 * total samples queued, and `_headOffset` marks how far the head chunk has been read. Read returns
 * silence until TargetMs of audio is queued, then drains the chunks; a short read counts an
 * underrun and goes back to buffering. Push and TargetMs changes call TrimLocked, which drops the
 * oldest whole chunks once depth exceeds target plus overflow margin.
 */
namespace MicDock.Host.Audio;

/// <summary>Thread-safe float FIFO between a producer and an audio render callback.
/// Buffers until <see cref="TargetMs"/> of audio is queued, reports underruns as silence.</summary>
public sealed class JitterBuffer
{
    private readonly object _gate = new();
    private readonly Queue<float[]> _chunks = new();
    /// <summary>
    /// Samples already consumed from the chunk at the queue head; reset to 0 whenever that chunk is
    /// dequeued.
    /// </summary>
    private int _headOffset;
    private int _depth;
    private int _targetMs;
    private bool _buffering = true;
    private long _underruns;
    private long _dropped;
    private long _pushed;

    public JitterBuffer(int sampleRate = 48_000, int targetMs = 40, int overflowMarginMs = 60)
    { SampleRate = sampleRate; _targetMs = targetMs; OverflowMarginMs = overflowMarginMs; }

    public int SampleRate { get; }
    public int OverflowMarginMs { get; }

    public int TargetMs { get { lock (_gate) return _targetMs; } set { lock (_gate) { _targetMs = Math.Max(0, value); TrimLocked(); } } }
    public bool Buffering { get { lock (_gate) return _buffering; } }
    public int DepthSamples { get { lock (_gate) return _depth; } }
    public int DepthMs { get { lock (_gate) return _depth * 1000 / SampleRate; } }
    public long Underruns { get { lock (_gate) return _underruns; } }
    public long DroppedSamples { get { lock (_gate) return _dropped; } }
    public long PushedChunks { get { lock (_gate) return _pushed; } }

    /// <summary>
    /// Uses long math to avoid overflow; for example, 40 ms at 48000 Hz gives 40 * 48000 / 1000 =
    /// 1920 samples.
    /// </summary>
    private int Samples(int ms) => (int)((long)ms * SampleRate / 1000);

    public void Push(float[] chunk)
    {
        if (chunk.Length == 0) return;
        lock (_gate)
        {
            _chunks.Enqueue(chunk);
            _depth += chunk.Length;
            _pushed++;
            TrimLocked();
        }
    }

    private void TrimLocked()
    {
        // With the defaults (40 ms target, 60 ms margin, 48 kHz), trimming starts only above 4800
        // samples and then aims for 1920.
        if (_depth <= Samples(_targetMs + OverflowMarginMs)) return;
        var keep = Samples(_targetMs);
        while (_chunks.Count > 1 && _depth > keep)
        {
            var head = _chunks.Peek();
            var remaining = head.Length - _headOffset;
            // Never removes the last chunk, so depth can remain above target.
            if (_depth - remaining < keep) break;   // dropping this chunk would go below target
            _chunks.Dequeue();
            _headOffset = 0;
            _depth -= remaining;
            _dropped += remaining;
        }
    }

    /// <summary>Fill <paramref name="dest"/>; returns the number of real (non-silence) samples written.</summary>
    public int Read(Span<float> dest)
    {
        lock (_gate)
        {
            if (_buffering)
            {
                // Math.Max keeps a zero target waiting for at least one sample.
                if (_depth < Math.Max(1, Samples(_targetMs)) || _depth == 0) { dest.Clear(); return 0; }
                _buffering = false;
            }
            int filled = 0;
            while (filled < dest.Length && _chunks.Count > 0)
            {
                var head = _chunks.Peek();
                var take = Math.Min(head.Length - _headOffset, dest.Length - filled);
                head.AsSpan(_headOffset, take).CopyTo(dest.Slice(filled));
                filled += take; _headOffset += take; _depth -= take;
                if (_headOffset == head.Length) { _chunks.Dequeue(); _headOffset = 0; }
            }
            if (filled < dest.Length)
            {
                dest.Slice(filled).Clear();
                _underruns++;
                _buffering = true;   // wait for the configured prebuffer before resuming
            }
            return filled;
        }
    }

    public void Clear()
    {
        // The underrun, dropped and pushed counters are left untouched.
        lock (_gate) { _chunks.Clear(); _headOffset = 0; _depth = 0; _buffering = true; }
    }
}
