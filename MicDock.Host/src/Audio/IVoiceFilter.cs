namespace MicDock.Host.Audio;

/// <summary>
/// A block-rate DSP stage: 48 kHz mono float in, 48 kHz mono float out,
/// one block per call.
/// </summary>
public interface IVoiceFilter : IDisposable
{
    string Name { get; }

    /// <summary>Latency this filter adds, in milliseconds.</summary>
    int LatencyMs { get; }

    /// <summary>Processes one 480-sample block in place.</summary>
    void Process(Span<float> frame);

    /// <summary>
    /// Clears internal state so a new stream does not hear the tail of the previous one.
    /// </summary>
    void Reset();
}
