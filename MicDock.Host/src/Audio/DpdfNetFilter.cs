using System.Diagnostics;
using System.IO;
using System.Numerics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using PhoneLink.Core;

namespace MicDock.Host.Audio;

// DPDFNet AI noise suppression: the "baseline" ONNX graph run with no look-ahead.
// Each hop of 160 samples (10 ms at 16 kHz) the previous hop and the current hop
// are transformed with a 320-point Vorbis window and a direct DFT; the 161 complex
// bins go through the network together with the 38256-float recurrent state, and
// the enhanced spectrum (spec_e) is turned back into audio with ISTFT + overlap-add.
public sealed class DpdfNetFilter : IVoiceFilter, IDisposable
{
    public const string ModelFileName = "dpdfnet_baseline.onnx";
    public const int Rate = 48000;
    public const int Block = 480;                         // filter callback size: 10 ms at 48 kHz

    private const int Hop = 160;                          // 10 ms at 16 kHz
    private const int Win = 320;                          // 2 hops (analysis window = current + previous hop)
    private const int Bins = Win / 2 + 1;                 // 161 one-sided DFT bins
    private const int StateSize = 38256;                  // recurrent state floats
    private const int ModelDelayFrames = 4;               // hops before the high-band gain follows the model

    // 48 kHz <-> 16 kHz: a 73-tap Kaiser low-pass H for the 3:1 decimation and the
    // zero-stuffing interpolation back up. HH = H * H gives the complementary
    // high-pass raw(n-72) - HH * raw, whose band is added back to the model output
    // with the model's own high-band gain.
    private const int Taps = 73;                          // == 2 * Gd + 1
    private const int Gd = 36;                            // group delay of H
    private const int CTaps = 2 * Taps - 1;               // 145
    public const int LatencySamples = 2472;
    private const int HiLo = 80;                          // bins 80..150 (4..7.5 kHz) measure the
    private const int HiHi = 150;                         // model's high-band gain
    private const int Ring = 4096;

    private static readonly float[] H, HH, Window, Cos, Sin;
    private static readonly Dictionary<string, InferenceSession> Sessions = new();
    private static readonly object SessionLock = new();
    private readonly InferenceSession _model;
    private readonly DpdfNetOptions _opt;
    // input/output tensors wrap the final buffers permanently, so a Run() fills
    // spec_e in place and swaps the two state tensors - zero allocations per hop
    private readonly OrtValue _specInV, _specOutV, _stateAV, _stateBV;
    private readonly OrtValue[] _inA, _outA, _inB, _outB;

    static DpdfNetFilter()
    {
        // The 7 kHz cutoff stays under the 8 kHz Nyquist limit of the 16 kHz model rate.
        H = DesignLowPass(Taps, 7000.0 / Rate, 7);
        HH = Convolve(H, H);
        Window = VorbisWindow(Win);
        Cos = new float[Bins * Win];
        Sin = new float[Bins * Win];
        for (var k = 0; k < Bins; k++)
            for (var t = 0; t < Win; t++)
            {
                var theta = 2 * Math.PI * k * t / Win;
                Cos[k * Win + t] = (float)Math.Cos(theta);
                Sin[k * Win + t] = (float)Math.Sin(theta);
            }
    }

    private DpdfNetFilter(InferenceSession model, DpdfNetOptions opt)
    {
        _model = model; _opt = opt;
        _hiFloor = MathF.Pow(10, opt.HighBandFloorDb / 20);
        _dryLim = opt.AttenuationLimitDb > 0 ? MathF.Pow(10, -opt.AttenuationLimitDb / 20) : 0;
        _specInV = OrtValue.CreateTensorValueFromMemory(_specIn, [1, 1, Bins, 2]);
        _specOutV = OrtValue.CreateTensorValueFromMemory(_specOut, [1, 1, Bins, 2]);
        _stateAV = OrtValue.CreateTensorValueFromMemory(_stateA, [StateSize]);
        _stateBV = OrtValue.CreateTensorValueFromMemory(_stateB, [StateSize]);
        _inA = [_specInV, _stateAV]; _outA = [_specOutV, _stateBV];
        _inB = [_specInV, _stateBV]; _outB = [_specOutV, _stateAV];
        for (var i = 0; i < _xRing.Length; i++) _xRing[i] = new float[Bins * 2];
        Reset();
    }

    // graph IO: spec_e[1,1,161,2], state_out[38256]  <-  spec[1,1,161,2], state_in[38256]
    public static string DefaultModelPath => Path.Combine(AppContext.BaseDirectory, "Models", ModelFileName);

    public static DpdfNetFilter? TryCreate(string? modelPath = null,
        DpdfNetOptions? options = null)
    {
        modelPath ??= DefaultModelPath;
        try
        {
            if (!File.Exists(modelPath)) { PhoneLinkLog.Warn("AI noise model missing: " + modelPath); return null; }
            InferenceSession? model;
            // all filters share one native session per model path
            lock (SessionLock)
            {
                // a session stays up for the filters made on it, whatever path comes later
                if (!Sessions.TryGetValue(modelPath, out model))
                {
                    using var so = new SessionOptions
                    {
                        IntraOpNumThreads = 1, InterOpNumThreads = 1,
                        ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
                    };
                    // no spin-waiting in the intra-op threads
                    so.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
                    var m = new InferenceSession(modelPath, so);
                    var im = m.InputMetadata;
                    // Only the input names and state length are checked; a graph with another
                    // layout is rejected and the caller gets null.
                    if (!im.ContainsKey("spec") || !im.ContainsKey("state_in") || im["state_in"].Dimensions[0] != StateSize)
                    {
                        m.Dispose(); PhoneLinkLog.Warn("AI noise model has unexpected inputs; using pass-through"); return null;
                    }
                    Sessions[modelPath] = model = m;
                    PhoneLinkLog.Info("AI noise model loaded: " + modelPath);
                }
            }
            return new DpdfNetFilter(model, options ?? new());
        }
        catch (Exception ex) { PhoneLinkLog.Error("AI noise model could not start; using pass-through", ex); return null; }
    }
    public string Name => _failed ? "DPDFNet (failed, pass-through)" : "DPDFNet";
    public int LatencyMs => (int)Math.Round((LatencySamples + _padSamples) * 1000.0 / Rate);
    public long ModelBlocks { get; private set; }
    public int Overruns { get; private set; }
    public double MaxStepMs { get; private set; }
    public bool Failed => _failed;

    public void Reset()
    {
        lock (_opGate)
        {
            if (_disposed) return;
            Array.Clear(_stateA); Array.Clear(_stateB); _stateInA = true;   // fresh recurrent state
            Array.Clear(_inBlock); _inFill = 0;
            Array.Clear(_outFifo); _outHead = _outCount = 0;
            // Padding added by Process is kept after a reset so the reported latency and the
            // output timing stay the same.
            if (_padSamples > 0) PushOut(new float[_padSamples]);   // keep the added padding in the output
            Array.Clear(_raw); Array.Clear(_hiRing); Array.Clear(_cBuf); _rawPos = 0;
            Array.Clear(_decBuf); Array.Clear(_upBuf); ResetModelSide();
            _levelDb = -30f;
            _gainDb = Math.Clamp(_opt.LevelTargetDb - _levelDb, _opt.LevelMinGainDb, _opt.LevelMaxGainDb);
            _wet = 1f; _bypassBlocks = 0; _warmBlocks = 0;
            _avgMs = 0;
        }
    }
    internal void ForceBypass(int blocks)
    {
        lock (_opGate)
        {
            if (_disposed) return;
            _bypassBlocks = blocks; _wet = 0;
        }
    }
    private void ResetModelSide()
    {
        Array.Clear(_stateA); Array.Clear(_stateB); _stateInA = true;
        Array.Clear(_ana); Array.Clear(_ola);
        foreach (var r in _xRing) Array.Clear(r);
        Array.Fill(_gainRing, 1f);
        _hiGain = _hiGainPrev = 1f;
        _frameNo = 0;
    }

    public void Process(Span<float> frame)
    {
        lock (_opGate)
        {
            if (_disposed) { frame.Clear(); return; }
            int i = 0;
            while (i < frame.Length)
            {
                var n = Math.Min(Block - _inFill, frame.Length - i);
                frame.Slice(i, n).CopyTo(_inBlock.AsSpan(_inFill)); _inFill += n; i += n;
                if (_inFill == Block) { ProcessBlock(); _inFill = 0; }
            }
            // not enough processed output for this callback: put silence in front
            // of the buffered output so the output is never cut short
            if (_outCount < frame.Length)
            {
                // Rounds the shortfall up to whole blocks, so later callbacks of the same size
                // find whole blocks queued; e.g. 100 queued and a 480 callback gives pad 480.
                var pad = (frame.Length - _outCount + Block - 1) / Block * Block;
                var cur = new float[_outCount]; PopOut(cur);
                PushOut(new float[pad]);
                PushOut(cur);
                _padSamples += pad;
            }
            PopOut(frame);
        }
    }

    private void PushOut(ReadOnlySpan<float> s)
    {
        foreach (var v in s)
        {
            _outFifo[(_outHead + _outCount) % _outFifo.Length] = v;
            _outCount++;
        }
    }
    private void PopOut(Span<float> dst)
    {
        for (var i = 0; i < dst.Length; i++)
        {
            dst[i] = _outFifo[_outHead];
            _outHead = (_outHead + 1) % _outFifo.Length;
        }
        _outCount -= dst.Length;
    }

    private void ProcessBlock()
    {
        // shift the new block into the high-pass history
        Array.Copy(_cBuf, Block, _cBuf, 0, CTaps - 1);
        Array.Copy(_inBlock, 0, _cBuf, CTaps - 1, Block);
        for (var i = 0; i < Block; i++)
        {
            _raw[_rawPos] = _inBlock[i];
            // high band at n-72 = raw(n-72) - HH * raw
            _hiRing[_rawPos] = _cBuf[CTaps - 1 + i - (Taps - 1)]
                - Dot(HH, _cBuf.AsSpan(i, CTaps));
            _rawPos = (_rawPos + 1) & (Ring - 1);
        }

        var warm = !_failed && _bypassBlocks == 0;
        // When a bypass ends the recurrent state and histories are cleared, then 12 blocks pass
        // before wet starts rising again.
        if (_bypassBlocks > 0 && --_bypassBlocks == 0) { ResetModelSide(); _warmBlocks = 12; }
        if (warm) RunModelSide();
        else Array.Clear(_wet48);
        // wet ramps in after a bypass and drops to dry at once
        var target = warm && _warmBlocks == 0 ? 1f : 0f;
        if (_warmBlocks > 0) _warmBlocks--;
        var w0 = _wet;
        // Wet rises by at most 0.2 per block, so a full fade-in takes 5 blocks; a drop to dry
        // takes effect within the current block.
        var w1 = target > _wet ? Math.Min(1, _wet + 0.2f) : target;
        _wet = w1;

        // output = wet * model + (1-wet) * delayed dry;
        // the high band is added back with the model's high-band gain
        var o = _outBlock.AsSpan();
        var hg0 = _hiGainPrev; var hg1 = _hiGain;
        for (var i = 0; i < Block; i++)
        {
            // ap is the write index of sample i in this block; masking with Ring - 1 keeps
            // negative indices in range because Ring is a power of two.
            int ap = _rawPos - Block + i;
            // The dry path is read LatencySamples behind the newest input so it lines up with the
            // model output when the two are crossfaded.
            var dryS = _raw[(ap - LatencySamples) & (Ring - 1)];
            // The high band was stored 72 samples late (2 * Gd), so that delay is taken back off
            // here to align it with the dry signal.
            var hi = _hiRing[(ap - LatencySamples + 2 * Gd) & (Ring - 1)];
            // Per-sample ramp over the block so gain and mix changes do not click; it reaches the
            // new value on the last sample.
            var x = (i + 1f) / Block;
            var g = hg0 + (hg1 - hg0) * x;
            var modelS = _wet48[i] + g * hi;
            var wt = w0 + (w1 - w0) * x;
            o[i] = wt * modelS + (1 - wt) * dryS;
        }
        _hiGainPrev = _hiGain;
        PushOut(o);
    }

    private void RunModelSide()
    {
        // decimator: 3:1 low-pass down to 16 kHz
        Array.Copy(_decBuf, Block, _decBuf, 0, Taps - 1);
        Array.Copy(_inBlock, 0, _decBuf, Taps - 1, Block);
        for (var n = 0; n < Hop; n++)
            _x16[n] = Dot(H, _decBuf.AsSpan(3 * n + 2, Taps));

        // level tracker -> input gain (fast rise, slow fall, held in deep silence)
        double p = 0;
        foreach (var v in _x16) p += v * v;
        var levelDb = (float)(10 * Math.Log10(p / Hop + 1e-12));
        if (!float.IsNaN(_opt.LevelTargetDb))
        {
            // Level follows rises with 0.05 per hop and falls with 0.003, and is held when the
            // input is more than 20 dB below it.
            if (levelDb > _levelDb) _levelDb += 0.05f * (levelDb - _levelDb);
            else if (levelDb > _levelDb - 20) _levelDb += 0.003f * (levelDb - _levelDb);
            var gainTarget = Math.Clamp(_opt.LevelTargetDb - _levelDb, _opt.LevelMinGainDb, _opt.LevelMaxGainDb);
            // The applied gain moves by at most 0.5 dB per hop.
            _gainDb += Math.Clamp(gainTarget - _gainDb, -0.5f, 0.5f);
        }
        else _gainDb = 0;   // leveling off
        var g = MathF.Pow(10, _gainDb / 20);

        // the gain is applied to the model's input spectrum and removed again
        // from its output spectrum
        Array.Copy(_ana, Hop, _ana, 0, Hop);   // the older hop
        Array.Copy(_x16, 0, _ana, Hop, Hop);   // the newest hop
        for (var t = 0; t < Win; t++) _frame[t] = _ana[t] * Window[t];
        var ri = (int)(_frameNo % _xRing.Length);
        var x = _xRing[ri];
        for (var k = 0; k < Bins; k++)
        {
            var re = Dot(_frame, Cos.AsSpan(k * Win, Win));
            var im = -Dot(_frame, Sin.AsSpan(k * Win, Win));
            x[2 * k] = re; x[2 * k + 1] = im;
            _specIn[2 * k] = re * g; _specIn[2 * k + 1] = im * g;
        }
        _gainRing[ri] = g;

        // ---- model step (no allocations; the two state buffers swap roles) ----
        _sw.Restart();
        try
        {
            // The state buffer that was just written is the input of the next step; flipping
            // _stateInA only after a successful Run keeps the two in step.
            _model.Run(_runOptions, _inNames, _stateInA ? _inA : _inB, _outNames, _stateInA ? _outA : _outB);
            _stateInA = !_stateInA;
        }
        catch (Exception ex) { _failed = true; PhoneLinkLog.Error("AI noise model step failed; pass-through from now on", ex); Array.Clear(_wet48); return; }
        var step = _sw.Elapsed.TotalMilliseconds;
        ModelBlocks++;
        // The first 25 hops are left out of the peak and the guard, since the first runs of a
        // session are slow.
        if (step > MaxStepMs && _frameNo > GuardWarmFrames) MaxStepMs = step;
        _avgMs = _frameNo <= GuardWarmFrames ? step : _avgMs * 0.95 + step * 0.05;
        // Trips on one step over 60 ms or an average over 6 ms per 10 ms hop; the model then stays
        // bypassed for 300 blocks.
        if (_opt.FallBehindGuard && _frameNo > GuardWarmFrames && (step > 60 || _avgMs > 6))
        {
            Overruns++;
            _bypassBlocks = 300;   // ~3 s of pass-through
            PhoneLinkLog.Warn($"AI noise filter fell behind ({step:F1} ms step, {_avgMs:F1} ms avg); pass-through for 3 s");
        }

        // undo the input gain, mix in the dry spectrum up to the attenuation limit
        // and measure the model's gain over the high band
        var j = (int)((_frameNo + 1) % _xRing.Length);
        var xin = _xRing[j];
        // Divides out the gain that was applied to that older input, so the level change does not
        // reach the output.
        var invG = 1f / _gainRing[j];
        double xh = 0, yh = 0;
        for (var k = 0; k < Bins; k++)
        {
            var re = _specOut[2 * k] * invG;
            var im = _specOut[2 * k + 1] * invG;
            // With _dryLim > 0 the output is pulled toward the input by that fraction, so
            // suppression never goes deeper than the limit; e.g. a 12 dB limit gives about 0.25.
            if (_dryLim > 0) { re += _dryLim * (xin[2 * k] - re); im += _dryLim * (xin[2 * k + 1] - im); }
            _specOut[2 * k] = re; _specOut[2 * k + 1] = im;
            if (k >= HiLo && k <= HiHi)
            {
                xh += xin[2 * k] * xin[2 * k] + xin[2 * k + 1] * xin[2 * k + 1];
                yh += re * re + im * im;
            }
        }
        // For the first 4 hops the output lags behind any real input, so the high band stays at
        // full gain.
        var target = _frameNo < ModelDelayFrames ? 1f : (float)Math.Sqrt(yh / (xh + 1e-12));
        target = Math.Clamp(target, _hiFloor, 1f);
        // The gain rises at once to avoid dulling speech onsets and falls with a 0.6/0.4 smoother
        // per hop.
        _hiGain = target > _hiGain ? target : 0.6f * _hiGain + 0.4f * target;   // instant rise, smoothed fall
        // ISTFT + weighted overlap-add
        for (var t = 0; t < Win; t++)
            _frame[t] = _specOut[0] + ((t & 1) == 0 ? _specOut[Win] : -_specOut[Win]);
        for (var k = 1; k < Hop; k++)
        {
            // Bins 1..159 appear twice in the full spectrum, hence the factor 2 in the inverse
            // DFT.
            Axpy(2 * _specOut[2 * k], Cos.AsSpan(k * Win, Win), _frame);
            Axpy(-2 * _specOut[2 * k + 1], Sin.AsSpan(k * Win, Win), _frame);
        }
        // The synthesis Vorbis window with 1/Win scaling makes the window-squared sum over two
        // half-overlapped hops equal 1, so overlap-add rebuilds the signal.
        for (var t = 0; t < Win; t++) _ola[t] += _frame[t] * (Window[t] / Win);
        Array.Copy(_ola, 0, _y16, 0, Hop);
        Array.Copy(_ola, Hop, _ola, 0, Hop);
        Array.Clear(_ola, Hop, Hop);
        _frameNo++;

        // 16k -> 48k: zero-stuff and low-pass into _wet48
        Array.Copy(_upBuf, Block, _upBuf, 0, Taps - 1);
        Array.Clear(_upBuf, Taps - 1, Block);
        // Zero-stuffing spreads the energy over three samples, so each kept sample is scaled by 3
        // to restore unity passband gain after the low-pass.
        for (var n = 0; n < Hop; n++) _upBuf[Taps - 1 + 3 * n + 2] = 3 * _y16[n];
        for (var i = 0; i < Block; i++) _wet48[i] = Dot(H, _upBuf.AsSpan(i, Taps));
    }

    public void Dispose()
    {
        lock (_opGate)
        {
            if (_disposed) return;
            _disposed = true;
            _specInV.Dispose(); _specOutV.Dispose(); _stateAV.Dispose(); _stateBV.Dispose();
            _runOptions.Dispose();   // the shared native session stays up
        }
    }

    private static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var n = a.Length;
        var i = 0;
        var acc = Vector<float>.Zero;
        for (; i <= n - Vector<float>.Count; i += Vector<float>.Count)
            acc += new Vector<float>(a.Slice(i)) * new Vector<float>(b.Slice(i));
        var sum = Vector.Sum(acc);
        for (; i < n; i++) sum += a[i] * b[i];
        return sum;
    }

    private static void Axpy(float k, ReadOnlySpan<float> x, Span<float> y)
    {
        var n = y.Length;
        var i = 0;
        var kv = new Vector<float>(k);
        for (; i <= n - Vector<float>.Count; i += Vector<float>.Count)
            (new Vector<float>(y.Slice(i)) + kv * new Vector<float>(x.Slice(i))).CopyTo(y.Slice(i));
        for (; i < n; i++) y[i] += k * x[i];
    }

    // Kaiser-windowed sinc low-pass, normalized to unity DC gain
    private static float[] DesignLowPass(int taps, double cutoff, double beta)
    {
        var h = new double[taps];
        var mid = (taps - 1) / 2.0;
        double sum = 0;
        for (var i = 0; i < taps; i++)
        {
            var x = i - mid;
            var sinc = x == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * x) / (Math.PI * x);
            var r = x / mid;
            h[i] = sinc * BesselI0(beta * Math.Sqrt(Math.Max(0, 1 - r * r))) / BesselI0(beta);
            sum += h[i];
        }
        // Dividing by the tap sum gives exactly unity gain at DC.
        return h.Select(v => (float)(v / sum)).ToArray();
    }

    private static double BesselI0(double x)
    {
        double sum = 1, term = 1;
        for (var k = 1; k < 50; k++)
        {
            term *= x / (2 * k) * (x / (2 * k));
            sum += term;
            // The series stops once a term falls below 1e-12 of the sum, or after 49 terms.
            if (term < 1e-12 * sum) break;
        }
        return sum;
    }

    private static float[] Convolve(float[] a, float[] b)
    {
        var r = new float[a.Length + b.Length - 1];
        for (var i = 0; i < a.Length; i++)
            for (var j = 0; j < b.Length; j++)
                r[i + j] += a[i] * b[j];
        return r;
    }

    private static float[] VorbisWindow(int n)
    {
        var w = new float[n];
        for (var i = 0; i < n; i++)
        {
            var s = Math.Sin(Math.PI * (i + 0.5) / n);
            w[i] = (float)Math.Sin(Math.PI / 2 * s * s);
        }
        return w;
    }

    private readonly RunOptions _runOptions = new();
    private readonly string[] _inNames = ["spec", "state_in"], _outNames = ["spec_e", "state_out"];
    private readonly float[] _specIn = new float[Bins * 2], _specOut = new float[Bins * 2];
    private readonly float[] _stateA = new float[StateSize], _stateB = new float[StateSize];
    private bool _stateInA = true;
    private readonly float[] _inBlock = new float[Block], _outFifo = new float[8192];
    private readonly float[] _raw = new float[Ring], _hiRing = new float[Ring];
    private readonly float[] _cBuf = new float[CTaps - 1 + Block];
    private readonly float[] _decBuf = new float[Taps - 1 + Block], _upBuf = new float[Taps - 1 + Block];
    private readonly float[] _wet48 = new float[Block], _outBlock = new float[Block];
    private readonly float[] _x16 = new float[Hop], _ana = new float[Win], _ola = new float[Win], _frame = new float[Win];
    private readonly float[] _y16 = new float[Hop];
    private readonly float[][] _xRing = new float[5][];   // raw-domain input spectra (pair 2k,2k+1)
    private readonly float[] _gainRing = new float[5];
    private int _inFill, _outHead, _outCount, _padSamples, _rawPos;
    private long _frameNo;
    private float _levelDb = -30, _gainDb, _hiGain = 1, _hiGainPrev = 1, _wet = 1;
    private readonly float _hiFloor, _dryLim;
    private int _bypassBlocks, _warmBlocks;
    private bool _failed;
    private double _avgMs;
    private readonly Stopwatch _sw = new();
    private const int GuardWarmFrames = 25;
    private readonly object _opGate = new(); private bool _disposed;
}
