using System.Runtime.InteropServices;
using System.Threading.Channels;
using NAudio.Wave;
using PhoneLink.Core;

namespace MicDock.Host.Audio;

/// <summary>
/// What the PC is playing (WASAPI loopback of the default output device) as 48 kHz mono
/// 10 ms blocks, from construction to <see cref="Dispose"/>. Windows only: elsewhere, or when
/// the capture cannot start, it produces nothing.
/// </summary>
public sealed class PcSoundCapture : IDisposable
{
    // ~200 ms; a reader that falls behind loses the oldest blocks rather than adding delay
    private readonly Channel<float[]> _blocks = Channel.CreateBounded<float[]>(
        new BoundedChannelOptions(20) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });
    private readonly WasapiLoopbackCapture? _capture;
    private readonly LinearResampler? _resampler;
    private readonly List<float> _pending = new();
    private readonly int _channels;
    private float[] _mono = [];

    public PcSoundCapture()
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            var capture = new WasapiLoopbackCapture();
            var fmt = capture.WaveFormat is WaveFormatExtensible x ? x.ToStandardWaveFormat() : capture.WaveFormat;
            // The shared-mode mix format the loopback delivers is 32-bit float.
            if (fmt.Encoding != WaveFormatEncoding.IeeeFloat || fmt.BitsPerSample != 32)
            {
                PhoneLinkLog.Warn($"PC sound capture: unsupported format {fmt}");
                capture.Dispose();
                return;
            }

            _channels = Math.Max(1, fmt.Channels);
            _resampler = new LinearResampler(fmt.SampleRate, VoiceWire.Rate, 1);
            capture.DataAvailable += OnData;
            capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception is not null)
                    PhoneLinkLog.Error("PC sound capture stopped", e.Exception);
                _blocks.Writer.TryComplete();
            };
            capture.StartRecording();
            _capture = capture;
            PhoneLinkLog.Info($"PC sound capture started ({fmt})");
        }
        catch (Exception e)
        {
            PhoneLinkLog.Error("PC sound capture could not start", e);
        }
    }

    /// <summary>The blocks, 480 samples each; completes when the capture stops.</summary>
    public ChannelReader<float[]> Blocks => _blocks.Reader;

    private void OnData(object? sender, WaveInEventArgs e)
    {
        int frames = e.BytesRecorded / (4 * _channels);
        var src = MemoryMarshal.Cast<byte, float>(e.Buffer.AsSpan(0, frames * 4 * _channels));
        if (_mono.Length < frames)
            _mono = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            float sum = 0;
            for (int c = 0; c < _channels; c++)
                sum += src[i * _channels + c];
            _mono[i] = sum / _channels;
        }

        _resampler!.Process(_mono.AsSpan(0, frames), _pending);
        var all = CollectionsMarshal.AsSpan(_pending);
        int at = 0;
        for (; all.Length - at >= VoiceWire.FrameSamples; at += VoiceWire.FrameSamples)
            _blocks.Writer.TryWrite(all.Slice(at, VoiceWire.FrameSamples).ToArray());
        _pending.RemoveRange(0, at);
    }

    public void Dispose()
    {
        try
        {
            _capture?.Dispose();
        }
        catch (Exception e)
        {
            PhoneLinkLog.Error("PC sound capture stop", e);
        }

        _blocks.Writer.TryComplete();
    }
}
