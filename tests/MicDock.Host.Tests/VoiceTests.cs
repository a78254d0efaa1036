/*
 * Runs the voice pipeline end to end: each test builds a Rig with a pinned test phone identity, a
 * host on a free loopback port and the voice module feeding a mixer, output and WAV recorder. The
 * test phone connects, opens channels and sends tones or state messages, and the test checks what
 * the module reports, what the phone is sent back and what the recorder captured. Loudest measures
 * level and pitch of the recording, and Until polls a condition up to TestPhone.Patience.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MicDock.Host.Audio;
using NAudio.Wave;
using PhoneLink.Core;

namespace MicDock.Host.Tests;

/// <summary>
/// The voice pipeline end to end: a phone played over TLS on loopback, the real host, module,
/// mixer, software-clock output and WAV recorder.
/// </summary>
public sealed class VoiceTests
{
    [Fact]
    public async Task ToneSentAt16kHzIsRecordedAt48kHzAtItsPitchAndLevel()
    {
        await using var rig = await Rig.StartAsync();
        using var phone = await rig.ConnectAsync();
        var accept = await rig.OpenMicAsync(phone, new { codec = "pcm_s16le", rate = 16000, channels = 1 });
        // The PC answers with the accepted config, which matches the offer here.
        Assert.Equal(new AudioConfig("pcm_s16le", 16000, 1), VoiceWire.ParseConfig(accept.Payload.Span));

        await phone.SendToneAsync(VoiceWire.MicChannelId, 0.6);
        var p = rig.Voice.Phones.Single();
        Assert.True(p.MicChannelOpen && p.Receiving);
        // The module's own level meter sees the same level the recording should show.
        Assert.InRange(p.LevelDb, -10, -8);

        var (db, hz) = Loudest(rig.Recording());
        // Pitch must be within 1% of the 1000 Hz tone after resampling to 48 kHz.
        Assert.InRange(hz, 990, 1010);
        Assert.InRange(db, -10, -8);   // 0.5 peak = -9 dBFS RMS
    }

    [Fact]
    public async Task MutedPhoneIsSilentAndToldItIsMuted()
    {
        await using var rig = await Rig.StartAsync();
        using var phone = await rig.ConnectAsync();
        var p = rig.Voice.Phones.Single();
        await phone.SendJsonAsync(new { type = "voice.state", live = true, ai = false, speaker = false });
        // The state message is handled asynchronously, so the test waits for it to land.
        await Until(() => p.Live);

        await rig.Voice.ToggleMuteAllAsync();   // a live phone is heard: mute all
        Assert.True(p.Muted);
        Assert.True((await phone.JsonAsync("voice.mute")).GetProperty("muted").GetBoolean());

        await rig.OpenMicAsync(phone, new { rate = 16000 });
        await phone.SendToneAsync(VoiceWire.MicChannelId, 0.3);
        Assert.True(p.Receiving);
        // Every recorded sample must be exactly zero while muted.
        Assert.All(rig.Recording(), s => Assert.Equal(0f, s));
    }

    [Theory]
    [InlineData("tiny_dpdfnet.onnx", -15)]   // spec_e = spec * 0.5: the tone comes out 6 dB down
    [InlineData("missing.onnx", -9)]          // no model: pass-through
    public async Task CleanupRunsTheModelOnThePhonesAudio(string model, double expectDb)
    {
        await using var rig = await Rig.StartAsync(Path.Combine(AppContext.BaseDirectory, "Data", model));
        using var phone = await rig.ConnectAsync();
        await rig.Voice.SetAiAsync(true);
        Assert.True(rig.Voice.Phones.Single().Ai);
        Assert.True((await phone.JsonAsync("voice.ai")).GetProperty("on").GetBoolean());
        // a filter made from another model path leaves the phone's filter running
        DpdfNetFilter.TryCreate(Path.Combine(AppContext.BaseDirectory, "Data", ".", "tiny_dpdfnet.onnx"))?.Dispose();

        await rig.OpenMicAsync(phone, new { rate = 16000 });
        await phone.SendToneAsync(VoiceWire.MicChannelId, 0.6);
        var (db, hz) = Loudest(rig.Recording());
        Assert.InRange(hz, 990, 1010);
        // Level within 1 dB of the expected value for that model.
        Assert.InRange(db, expectDb - 1, expectDb + 1);
    }

    [Fact]
    public async Task OpenSpeakerChannelGetsThePcConfigAndRaisesSpeakerStarted()
    {
        await using var rig = await Rig.StartAsync();
        using var phone = await rig.ConnectAsync();
        var p = rig.Voice.Phones.Single();
        string? started = null;
        // The event carries the phone's name.
        rig.Voice.SpeakerStarted += n => started = n;

        await rig.Voice.SetSpeakerAsync(true);
        Assert.True((await phone.JsonAsync("voice.speaker")).GetProperty("on").GetBoolean());
        await phone.SendJsonAsync(new { type = "channel.open", id = VoiceWire.SpeakerChannelId, name = VoiceWire.SpeakerChannel });
        var config = await phone.FrameAsync(f => f.Channel == VoiceWire.SpeakerChannelId && f.Type == FrameType.AudioConfig);
        // For the speaker channel, the PC itself sends its config: 16-bit mono at 48 kHz.
        Assert.Equal(new AudioConfig("pcm_s16le", 48000, 1), VoiceWire.ParseConfig(config.Payload.Span));
        Assert.True(p.SpeakerOn);
        Assert.Equal("Pixel", started);

        await phone.SendJsonAsync(new { type = "channel.close", id = VoiceWire.SpeakerChannelId });
        await Until(() => !p.SpeakerOn);
    }

    [Fact]
    public async Task DroppedLivePhoneIsLostUntilItReconnectsOrExpires()
    {
        await using var rig = await Rig.StartAsync();
        var phone = await rig.ConnectAsync();
        await phone.SendJsonAsync(new { type = "voice.state", live = true });
        await Until(() => rig.Voice.Phones.Single().Live);
        LostPhone? raised = null;
        rig.Voice.PhoneLost += l => raised = l;

        phone.Dispose();
        // Dropping the link makes the module move the phone from Phones to Lost.
        await Until(() => rig.Voice.Lost.Count == 1);
        var lost = rig.Voice.Lost[0];
        Assert.Empty(rig.Voice.Phones);
        Assert.Equal((rig.PhoneId.Fingerprint, "Pixel", true), (lost.Id, lost.Name, lost.WasLive));
        Assert.Equal(lost, raised);
        // A two-minute limit keeps a phone that was just lost.
        rig.Voice.ExpireLost(TimeSpan.FromMinutes(2));
        Assert.Single(rig.Voice.Lost);

        // Reconnecting clears the lost entry; leaving the using block drops the phone again, now
        // not live because no voice.state was sent.
        using (await rig.ConnectAsync())
            Assert.Empty(rig.Voice.Lost);   // back
        await Until(() => rig.Voice.Lost.Count == 1);
        Assert.False(rig.Voice.Lost[0].WasLive);
        // A zero limit removes every lost entry.
        rig.Voice.ExpireLost(TimeSpan.Zero);
        Assert.Empty(rig.Voice.Lost);
    }

    [Theory]
    [InlineData("""{"codec":"opus","rate":48000,"channels":1}""")]
    [InlineData("""{"rate":4000}""")]
    [InlineData("""{"channels":6}""")]
    [InlineData("""not json""")]
    public async Task UnsupportedConfigIsRefused(string config)
    {
        await using var rig = await Rig.StartAsync();
        using var phone = await rig.ConnectAsync();
        await phone.SendJsonAsync(new { type = "channel.open", id = VoiceWire.MicChannelId, name = VoiceWire.MicChannel });
        await phone.SendAsync(VoiceWire.MicChannelId, FrameType.AudioConfig, System.Text.Encoding.UTF8.GetBytes(config));

        await phone.JsonAsync("voice.refused");
        Assert.Equal(VoiceWire.MicChannelId, (await phone.JsonAsync("channel.close")).GetProperty("id").GetInt32());
        // A refused config never gets an AudioConfig answer.
        Assert.False(phone.Got(f => f.Type == FrameType.AudioConfig));
        await Until(() => !rig.Voice.Phones.Single().MicChannelOpen);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Fails with timed out once Patience passes without the condition holding.
        for (var end = DateTime.UtcNow + TestPhone.Patience; !condition(); await Task.Delay(10))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    /// <summary>Level (dBFS RMS) and pitch (zero crossings) of the loudest 100 ms.</summary>
    private static (double Db, double Hz) Loudest(float[] x)
    {
        // 4800 samples are 100 ms at 48 kHz; windows step by 480 samples, 10 ms.
        const int w = 4800;
        double best = 0;
        int at = 0;
        for (int s = 0; s + w <= x.Length; s += 480)
        {
            double e = 0;
            for (int i = s; i < s + w; i++) e += x[i] * x[i];
            // Strict greater-than keeps the earliest window when two are equally loud.
            if (e > best) (best, at) = (e, s);
        }

        int crossings = 0;
        for (int i = at + 1; i < at + w; i++)
            if (x[i - 1] < 0 != x[i] < 0) crossings++;
        // A 1000 Hz tone has 200 crossings in 0.1 s, giving 200 / 2 / 0.1 = 1000 Hz; the 1e-12
        // keeps the log defined for silence.
        return (10 * Math.Log10(best / w + 1e-12), crossings / 2.0 / (w / 48000.0));
    }

    private sealed class Rig : IAsyncDisposable
    {
        /// <summary>
        /// Each rig gets its own temp folder for identities, pins and the recording, deleted in
        /// DisposeAsync.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("micdock-voice-").FullName;
        private readonly DeviceIdentity _pc;
        private readonly VoiceMixer _mixer = new();
        private readonly VoiceOutput _output;
        private readonly WavRecorder _recorder;
        private PhoneLinkHost _host = null!;

        private Rig(string? modelPath)
        {
            _pc = DeviceIdentity.LoadOrCreate(Path.Combine(_dir, "pc"));
            PhoneId = DeviceIdentity.LoadOrCreate(Path.Combine(_dir, "phone"));
            Voice = new VoiceModule(_mixer) { ModelPath = modelPath };
            _output = new VoiceOutput(_mixer);
            _recorder = new WavRecorder(_mixer, Path.Combine(_dir, "out.wav"));
        }

        public DeviceIdentity PhoneId { get; }
        public VoiceModule Voice { get; }

        public static async Task<Rig> StartAsync(string? modelPath = null)
        {
            var rig = new Rig(modelPath);
            var pins = new PinStore(Path.Combine(rig._dir, "pins.json"));
            pins.Pin(new PinnedDevice { Fingerprint = rig.PhoneId.Fingerprint, Name = "Pixel" });
            // Binding port 0 lets the OS pick a free port, which is released and then given to the
            // host as BasePort.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            rig._host = new PhoneLinkHost(new PhoneLinkHostOptions
            {
                Identity = rig._pc, Pins = pins, Modules = [rig.Voice], LoopbackOnly = true, BasePort = port,
            });
            await rig._host.StartAsync();
            rig._output.Open(null);
            return rig;
        }

        public async Task<TestPhone> ConnectAsync()
        {
            var phone = await TestPhone.ConnectAsync(_host.Port, PhoneId);
            // Waits until the module lists the phone, since module setup runs after the hello the
            // test phone waits for.
            await Until(() => Voice.Phones.Count == 1);
            return phone;
        }

        /// <summary>Opens <c>voice.mic</c>, offers <paramref name="config"/> and returns the PC's answer.</summary>
        public async Task<LinkFrame> OpenMicAsync(TestPhone phone, object config)
        {
            await phone.SendJsonAsync(new { type = "channel.open", id = VoiceWire.MicChannelId, name = VoiceWire.MicChannel });
            await phone.SendAsync(VoiceWire.MicChannelId, FrameType.AudioConfig, JsonSerializer.SerializeToUtf8Bytes(config));
            // Returns the first AudioConfig frame the PC sends back on the mic channel.
            return await phone.FrameAsync(f => f.Channel == VoiceWire.MicChannelId && f.Type == FrameType.AudioConfig);
        }

        /// <summary>Closes the recording and returns it, checked to be 48 kHz mono.</summary>
        public float[] Recording()
        {
            // The recorder is disposed before reading so the WAV file is complete.
            _recorder.Dispose();
            using var wav = new WaveFileReader(_recorder.Path);
            Assert.Equal((48000, 1, 16), (wav.WaveFormat.SampleRate, wav.WaveFormat.Channels, wav.WaveFormat.BitsPerSample));
            var bytes = new byte[wav.Length];
            wav.ReadExactly(bytes);
            // Each 16-bit sample is scaled by 1/32768 into floats.
            return Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToInt16(bytes, 2 * i) / 32768f).ToArray();
        }

        public async ValueTask DisposeAsync()
        {
            // The host goes first so every link ends before the output, recorder and module are
            // disposed.
            await _host.DisposeAsync();
            _output.Dispose();
            _recorder.Dispose();
            Voice.Dispose();
            _pc.Dispose();
            PhoneId.Dispose();
            Directory.Delete(_dir, recursive: true);
        }
    }
}
