/*
 * Plays the mixer's output on a WASAPI render device, or drains the mixer on a background clock
 * thread when no device is open, so the mixer keeps being read at real-time pace. Open first
 * closes any current output and clock, then either starts shared-mode playback through
 * DeviceFormatProvider, which converts the mixer's 48 kHz mono blocks to the device's own mix
 * format, or starts the clock. A playback error hands the failed output to the thread pool for
 * disposal, starts the clock and raises Failed. Open, Dispose and the failure handler swap state
 * under one lock.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PhoneLink.Core;

namespace MicDock.Host.Audio;

/// <summary>Plays the mixed voice through a chosen output device.</summary>
public sealed class VoiceOutput : IDisposable
{
    private readonly VoiceMixer _mixer;
    /// <summary>
    /// Guards _out, _device and the clock thread; Open, OnStopped and Dispose take it before
    /// changing them.
    /// </summary>
    private readonly object _gate = new();
    private WasapiOut? _out;
    /// <summary>
    /// Owned once playback starts: CloseLocked disposes it together with _out.
    /// </summary>
    private MMDevice? _device;
    private Thread? _clock;
    /// <summary>
    /// Volatile because the clock thread polls it while the lock holder clears it.
    /// </summary>
    private volatile bool _clockRun;

    public VoiceOutput(VoiceMixer mixer) => _mixer = mixer;

    public string? DeviceId { get; private set; }
    public string? DeviceName { get; private set; }
    /// <summary>
    /// False while the silent clock is running instead.
    /// </summary>
    public bool IsDeviceOpen => _out is { };
    public string? LastError { get; private set; }
    public int LatencyMs { get; private set; }
    public event Action? Failed;

    /// <summary>Opens <paramref name="device"/>. <c>null</c>, or a device
    /// that fails to open, falls back to the silent clock.</summary>
    public void Open(MMDevice? device, int latencyMs = 30)
    {
        lock (_gate)
        {
            // Closing first keeps an earlier device or the clock from running alongside the new
            // output.
            CloseLocked();
            LastError = null;
            WasapiOut? w = null;
            if (device is not null)
                try
                {
                    var provider = new DeviceFormatProvider(_mixer, device);
                    w = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: true, latency: latencyMs);
                    w.Init(provider);
                    w.PlaybackStopped += OnStopped;
                    w.Play();
                    _out = w;
                    _device = device;
                    DeviceId = device.ID;
                    DeviceName = device.FriendlyName;
                    LatencyMs = latencyMs;
                    PhoneLinkLog.Info($"Output open: {DeviceName} ({provider.WaveFormat})");
                    // Returning here skips the clock fallback below.
                    return;
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                    PhoneLinkLog.Error("Output open failed for " + device.FriendlyName, e);
                    try
                    {
                        // The half-made output is unhooked and disposed, and the caller's device
                        // too because this class took ownership of it.
                        if (w is not null)
                        {
                            w.PlaybackStopped -= OnStopped;
                            w.Dispose();
                        }

                        device.Dispose();
                    }
                    catch
                    {
                    }
                }

            // Reached with a null device or after a failed open: identity fields are cleared and
            // the clock drains the mixer.
            DeviceId = null;
            DeviceName = null;
            LatencyMs = 0;
            StartClockLocked();
        }
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        // Normal stops carry no exception and are ignored; only failures switch to the clock.
        if (e.Exception is null)
            return;
        PhoneLinkLog.Error("Output stopped", e.Exception);
        LastError = e.Exception.Message;
        lock (_gate)
        {
            // An event from an output that is no longer current is dropped, and Failed is not
            // raised for it.
            if (!Equals(sender, _out))
                return;
            // This runs on the output's own playback thread, which Dispose waits for: it is
            // disposed on the pool so this handler returns.
            var failed = _out;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    failed?.Dispose();
                }
                catch
                {
                }
            });

            _out = null;
            DeviceId = null;
            DeviceName = null;
            StartClockLocked();
        }

        // Raised after the lock is released, so handlers run without holding _gate.
        Failed?.Invoke();
    }

    /// <summary>Drains the mixer at real-time pace when no device is open
    /// so it never backs up.</summary>
    private void StartClockLocked()
    {
        // A running clock is left alone, so there is never a second clock thread.
        if (_clock is not null)
            return;
        _clockRun = true;
        _clock = new Thread(ClockLoop)
        {
            IsBackground = true,
            Name = "micdock-clock",
            Priority = ThreadPriority.AboveNormal,
        };
        _clock.Start();
    }

    private void ClockLoop()
    {
        const int tickMs = 10;
        var block = new float[VoiceWire.FrameSamples];
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Counts blocks rendered; block n is due at n × 10 ms on the stopwatch.
        long n = 0;
        while (_clockRun)
        {
            // Sleep until the next 10 ms tick, then render every tick that
            // is now due; a stall longer than 500 ms resyncs instead.
            long target = n * tickMs;
            long wait = target - sw.ElapsedMilliseconds;
            if (wait > 0)
                Thread.Sleep((int)Math.Min(wait, tickMs));
            if (!_clockRun)
                break;
            if (sw.ElapsedMilliseconds < target)
                continue;
            if (sw.ElapsedMilliseconds - target > 500)
                n = sw.ElapsedMilliseconds / tickMs;
            _mixer.Read(block);
            n++;
        }
    }

    private void CloseLocked()
    {
        if (_out is not null)
        {
            _out.PlaybackStopped -= OnStopped;
            try
            {
                // Stop and Dispose errors are swallowed so closing always reaches the device and
                // clock cleanup.
                _out.Stop();
            }
            catch
            {
            }

            try
            {
                _out.Dispose();
            }
            catch
            {
            }

            _out = null;
        }

        if (_device is not null)
        {
            try
            {
                _device.Dispose();
            }
            catch
            {
            }

            _device = null;
        }

        if (_clock is not null)
        {
            _clockRun = false;
            // Waits at most 500 ms; the loop sleeps no more than 10 ms per pass, so it normally
            // exits sooner.
            _clock.Join(500);
            _clock = null;
        }
    }

    public void Dispose()
    {
        lock (_gate)
            CloseLocked();
    }
}

/// <summary>
/// Bridges the mixer's 48 kHz mono float to the device's native float
/// format at its own rate and channel count. Every output channel
/// receives the same signal.
/// </summary>
internal sealed class DeviceFormatProvider : IWaveProvider
{
    private readonly VoiceMixer _mixer;
    private readonly FloatFifo _fifo = new();
    private readonly LinearResampler _rs;
    private readonly int _channels;
    private readonly float[] _block = new float[VoiceWire.FrameSamples];
    /// <summary>
    /// Grows to the largest request seen and is reused across calls.
    /// </summary>
    private float[] _mono = new float[1024];

    public DeviceFormatProvider(VoiceMixer mixer, MMDevice device)
    {
        _mixer = mixer;
        WaveFormat fmt;
        // The device mix format is read once; its rate and channel count fix the output format.
        using (var ac = device.AudioClient)
            fmt = ac.MixFormat;
        _channels = Math.Max(1, fmt.Channels);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(fmt.SampleRate, _channels);
        // Mono resampling from the 48 kHz mixer rate to the device rate; channels are fanned out
        // later.
        _rs = new LinearResampler(VoiceWire.Rate, fmt.SampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(byte[] buffer, int offset, int count)
    {
        // Example: 3840 bytes for two float channels is 3840 / 8 = 480 frames.
        int frames = count / (4 * _channels);
        // Refills in whole 480-sample mixer blocks until enough frames are buffered; any surplus
        // stays in the fifo for the next call.
        while (_fifo.Count < frames)
        {
            _mixer.Read(_block);
            _rs.Process(_block, _fifo.WriteTarget);
        }

        if (_mono.Length < frames)
            _mono = new float[frames];
        _fifo.Read(_mono.AsSpan(0, frames));
        // Writes floats straight into the caller's byte buffer without a separate copy.
        var dst = System.Runtime.InteropServices.MemoryMarshal
            .Cast<byte, float>(buffer.AsSpan(offset, frames * 4 * _channels));
        for (int i = 0; i < frames; i++)
        {
            float s = _mono[i];
            for (int c = 0; c < _channels; c++)
                dst[i * _channels + c] = s;
        }

        // Bytes actually written; a count that is not a multiple of 4 × channels leaves the
        // remainder, e.g. 3843 returns 3840.
        return frames * 4 * _channels;
    }
}
