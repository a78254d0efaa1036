namespace MicDock.Host.Audio;

/// <summary>Streaming linear resampler for interleaved float32, <paramref name="channels"/> per frame.</summary>
public sealed class LinearResampler
{
    private readonly int _channels;
    private readonly double _step;          // input frames consumed per output frame
    private double _pos;                    // fractional input frame index of the next output sample
    private readonly float[] _last;         // last input frame of the previous call
    private bool _haveLast;

    public LinearResampler(int inRate, int outRate, int channels)
    {
        InRate = inRate; OutRate = outRate;
        _channels = Math.Max(1, channels);
        _step = (double)inRate / outRate;
        _last = new float[_channels];
    }

    public int InRate { get; }
    public int OutRate { get; }
    public bool IsIdentity => InRate == OutRate;

    /// <summary>Resample one block; appends interleaved float32 output to <paramref name="output"/>.</summary>
    public void Process(ReadOnlySpan<float> input, List<float> output)
    {
        int frames = input.Length / _channels;
        if (frames == 0) return;
        if (IsIdentity)
        {
            for (int i = 0; i < frames * _channels; i++) output.Add(input[i]);
            return;
        }
        // The first block has no previous frame, so interpolation starts at its first input frame.
        if (!_haveLast) { _pos = 0; }
        while (true)
        {
            int i = (int)Math.Floor(_pos);
            // Stops when the next output would need a frame beyond this block; that output is
            // produced in the next call.
            if (i + 1 > frames - 1) break;
            double frac = _pos - i;
            for (int c = 0; c < _channels; c++)
            {
                // A negative index points into the previous block; -1 is the saved last frame.
                float a = i < 0 ? _last[c] : input[i * _channels + c];
                float b = input[(i + 1) * _channels + c];
                output.Add((float)(a + (b - a) * frac));
            }
            _pos += _step;
        }
        // keep the last frame of this block for interpolation across the boundary
        for (int c = 0; c < _channels; c++) _last[c] = input[(frames - 1) * _channels + c];
        _haveLast = true;
        // Rebases the position onto the next block, so the leftover fraction stays as a value in
        // [-1, 0).
        _pos -= frames;
    }
}

/// <summary>Simple growable float FIFO (single producer/consumer, caller-synchronized).</summary>
public sealed class FloatFifo
{
    private readonly List<float> _buf = new();
    private int _read;

    public int Count => _buf.Count - _read;
    /// <summary>
    /// Writes to this list appear as readable samples at once; the caller has to keep the same
    /// synchronization as Write.
    /// </summary>
    public List<float> WriteTarget => _buf;

    public void Write(ReadOnlySpan<float> s)
    {
        foreach (var v in s) _buf.Add(v);
    }

    public int Read(Span<float> dest)
    {
        int n = Math.Min(dest.Length, Count);
        for (int i = 0; i < n; i++) dest[i] = _buf[_read + i];
        _read += n;
        // Compacts only after more than 8192 samples are read and they make up over half the list,
        // which keeps RemoveRange rare.
        if (_read > 8192 && _read > _buf.Count / 2)
        {
            _buf.RemoveRange(0, _read);
            _read = 0;
        }
        return n;
    }

    public void Clear() { _buf.Clear(); _read = 0; }
}
