namespace MicDock.Host.Audio;

/// <summary>
/// Sums every phone's buffered mic audio into the 48 kHz mono output, one block per
/// <see cref="Read"/> on the audio thread. Phones come and go from other threads.
/// </summary>
public sealed class VoiceMixer
{
    private readonly object _readGate = new();
    private readonly object _listGate = new();
    private VoicePhone[] _phones = [];
    private float[] _one = new float[VoiceWire.FrameSamples];

    /// <summary>Every block the mixer produced, as it left.</summary>
    public event SamplesHandler? Tap;

    internal void Add(VoicePhone phone)
    {
        lock (_listGate)
            Volatile.Write(ref _phones, [.. _phones, phone]);
    }

    internal void Remove(VoicePhone phone)
    {
        lock (_listGate)
            Volatile.Write(ref _phones, _phones.Where(p => p != phone).ToArray());
    }

    /// <summary>
    /// Fills <paramref name="block"/> (normally 480 samples, 10 ms): each phone's block, cleaned
    /// when its cleanup is on, summed unless it is muted, clamped to [-1, 1].
    /// </summary>
    public void Read(float[] block)
    {
        lock (_readGate)
        {
            Array.Clear(block);
            if (_one.Length != block.Length)
                _one = new float[block.Length];
            foreach (var p in Volatile.Read(ref _phones))
            {
                var n = p.Buffer.Read(_one);
                // The filter keeps running through short gaps so its timing stays continuous.
                if (n > 0 || p.MicChannelOpen)
                    p.Clean(_one);
                p.LevelDb = VoiceWire.LevelDb(_one);
                if (p.Muted)
                    continue;
                for (int i = 0; i < block.Length; i++)
                    block[i] += _one[i];
            }

            for (int i = 0; i < block.Length; i++)
                block[i] = Math.Clamp(block[i], -1f, 1f);
            Tap?.Invoke(block);
        }
    }
}
