/*
 * Records every block the mixer raises through its Tap event into a 48 kHz mono 16-bit WAV file,
 * from construction until Dispose or a write error. Writes and closing share one lock, so a tap in
 * progress finishes before the file is closed.
 */
using NAudio.Wave;
using PhoneLink.Core;

namespace MicDock.Host.Audio;

/// <summary>
/// Diagnostic WAV of the mixed output (48 kHz mono s16): the exact signal
/// that left the host, before any Windows mixing or resampling.
/// </summary>
public sealed class WavRecorder : IDisposable
{
    private readonly VoiceMixer _mixer;
    private readonly WaveFileWriter _writer;
    private readonly object _gate = new();
    private byte[] _bytes = new byte[VoiceWire.FrameSamples * 2];
    private bool _closed;

    public WavRecorder(VoiceMixer mixer, string path)
    {
        _mixer = mixer;
        Path = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        _writer = new WaveFileWriter(Path, new WaveFormat(VoiceWire.Rate, 16, 1));
        _mixer.Tap += OnTap;
        PhoneLinkLog.Info("Recording output to " + Path);
    }

    public string Path { get; }

    private void OnTap(ReadOnlySpan<float> s)
    {
        lock (_gate)
        {
            if (_closed)
                return;
            // Grows to fit the largest block; a 480-sample block needs 960 bytes.
            if (_bytes.Length < s.Length * 2)
                _bytes = new byte[s.Length * 2];
            for (int i = 0; i < s.Length; i++)
            {
                short q = VoiceWire.FloatToS16(s[i]);
                // Low byte first, the little-endian order WAV data uses.
                _bytes[2 * i] = (byte)q;
                _bytes[2 * i + 1] = (byte)(q >> 8);
            }

            try
            {
                _writer.Write(_bytes, 0, s.Length * 2);
            }
            catch (IOException e)
            {
                PhoneLinkLog.Error("record", e);
                // After an I/O error later taps are ignored; the writer is still disposed in
                // Dispose.
                _closed = true;
            }
        }
    }

    public void Dispose()
    {
        // Unhooking first stops new taps; the closed flag, checked under the lock, stops any tap
        // already waiting.
        _mixer.Tap -= OnTap;
        lock (_gate)
        {
            if (_closed && _writer is null)
                return;
            _closed = true;
            try
            {
                _writer.Dispose();
            }
            catch
            {
            }
        }

        PhoneLinkLog.Info("Recording closed: " + Path);
    }
}
