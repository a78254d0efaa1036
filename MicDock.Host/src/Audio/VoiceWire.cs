/*
 * Defines the voice channels' names and ids and the audio frame layout: an 8-byte big-endian pts
 * in microseconds, then little-endian 16-bit PCM. ParseFrame and BuildFrame use the same layout,
 * the converters map between s16 and float, ParseConfig and ConfigJson handle the JSON format
 * description, and LevelDb measures a float block's loudness.
 */
using System.Buffers.Binary;
using System.Text.Json;
using PhoneLink.Core;

namespace MicDock.Host.Audio;

/// <summary>
/// Rate and framing constants and helpers for the voice audio channels.
/// </summary>
public static class VoiceWire
{
    public const string Capability = "voice";
    public const int ProtocolVersion = 1;
    public const string MicChannel = "voice.mic";
    public const string SpeakerChannel = "voice.speaker";
    public const byte MicChannelId = 4;
    public const byte SpeakerChannelId = 5;

    /// <summary>Reference sample rate.</summary>
    public const int Rate = 48000;

    /// <summary>10 ms mono block at <see cref="Rate"/>.</summary>
    public const int FrameSamples = 480;

    /// <summary>Splits a v1 audio frame into its pts and PCM body.</summary>
    public static (ulong PtsMicros, ReadOnlyMemory<byte> Pcm) ParseFrame(ReadOnlyMemory<byte> payload)
    {
        if (payload.Length < 8)
            throw new FramingException("Audio frame shorter than its 8-byte pts");
        // Example: a 968-byte payload gives 960 PCM bytes, 480 samples; a 969-byte payload throws.
        if ((payload.Length - 8) % 2 != 0)
            throw new FramingException("Audio frame PCM is not whole s16 samples");
        return (BinaryPrimitives.ReadUInt64BigEndian(payload.Span), payload[8..]);
    }

    /// <summary>
    /// Converts interleaved little-endian s16 to mono float, averaging
    /// channels.
    /// </summary>
    public static float[] S16ToMonoFloat(ReadOnlySpan<byte> pcm, int channels)
    {
        if (channels < 1)
            channels = 1;
        // A trailing partial frame is dropped, and a channel count below one is treated as mono.
        int frames = pcm.Length / 2 / channels;
        var outp = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            int sum = 0;
            for (int c = 0; c < channels; c++)
                sum += BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice((i * channels + c) * 2, 2));
            // Example: stereo samples 32767 and 32767 sum to 65534, giving 65534 / 65536 ≈
            // 0.99997.
            outp[i] = sum / (32768f * channels);
        }

        return outp;
    }

    public static short FloatToS16(float v)
    {
        // Example: 1.5 scales to 49150.5 and clamps to 32767; -1.0 gives -32767, not -32768.
        float scaled = v * 32767f;
        if (scaled > 32767) return 32767;
        if (scaled < -32768) return -32768;
        return (short)MathF.Round(scaled);
    }

    public static byte[] BuildFrame(ulong ptsMicros, ReadOnlySpan<float> samples)
    {
        // Example: 480 samples make a 968-byte frame.
        var frame = new byte[8 + samples.Length * 2];
        BinaryPrimitives.WriteUInt64BigEndian(frame, ptsMicros);
        for (int i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(8 + i * 2), FloatToS16(samples[i]));
        return frame;
    }

    public static byte[] BuildFrame(ulong ptsMicros, ReadOnlySpan<short> samples)
    {
        // Same layout as the float overload, with samples written unchanged.
        var frame = new byte[8 + samples.Length * 2];
        BinaryPrimitives.WriteUInt64BigEndian(frame, ptsMicros);
        for (int i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(8 + i * 2), samples[i]);
        return frame;
    }

    /// <summary>
    /// Parses the <c>voice.config</c> | <c>voice.accept</c> body. Missing
    /// fields take the defaults (pcm_s16le, 48000, 1).
    /// </summary>
    public static AudioConfig ParseConfig(ReadOnlySpan<byte> json)
    {
        using var doc = JsonDocument.Parse(json.ToArray());
        var root = doc.RootElement;
        // Missing or wrong-typed fields take the defaults; GetInt32 throws for numbers that are
        // not whole int values, such as 44100.5, and no range is checked here.
        string codec = root.TryGetProperty("codec", out var c) && c.ValueKind == JsonValueKind.String
            ? c.GetString()!
            : "pcm_s16le";
        int rate = root.TryGetProperty("rate", out var r) && r.ValueKind == JsonValueKind.Number
            ? r.GetInt32()
            : Rate;
        int channels = root.TryGetProperty("channels", out var ch) && ch.ValueKind == JsonValueKind.Number
            ? ch.GetInt32()
            : 1;
        return new AudioConfig(codec, rate, channels);
    }

    /// <summary>
    /// The codec is always written as pcm_s16le; only rate and channels vary.
    /// </summary>
    public static byte[] ConfigJson(int rate, int channels) =>
        JsonSerializer.SerializeToUtf8Bytes(
            new { codec = "pcm_s16le", rate, channels });

    /// <summary>RMS level in dBFS over the block, floored at -90 for silence.</summary>
    public static float LevelDb(ReadOnlySpan<float> s)
    {
        if (s.Length == 0)
            return -90f;
        double acc = 0;
        foreach (float v in s)
            acc += v * v;
        double rms = Math.Sqrt(acc / s.Length);
        // 3.16e-5 is about -90 dBFS, so anything quieter reads as the floor; a constant full-scale
        // block of ±1 gives 0 dB.
        return rms <= 3.16e-5 ? -90f : (float)(20 * Math.Log10(rms));
    }
}
