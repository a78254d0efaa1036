namespace MicDock.Host.Audio;

/// <summary>Negotiated audio stream format.</summary>
public sealed record AudioConfig(string Codec, int Rate, int Channels)
{
    /// <summary>
    /// Stream format used when none is negotiated.
    /// </summary>
    public static readonly AudioConfig MicDefault = new("pcm_s16le", 48000, 1);

    /// <summary>True for s16 PCM between 8 and 192 kHz with one or two channels.</summary>
    public bool IsSupported =>
        Codec == "pcm_s16le" && Rate is >= 8000 and <= 192000 && Channels is 1 or 2;
}
