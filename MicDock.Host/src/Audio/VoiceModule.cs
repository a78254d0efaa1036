using System.Text.Json;
using PhoneLink.Core;

namespace MicDock.Host.Audio;

/// <summary>
/// The <c>voice</c> capability: each phone's <c>voice.mic</c> channel into the mixer, the PC
/// sound out to a phone's <c>voice.speaker</c> channel, and the switches (mute, cleanup,
/// speaker) both ways. Phones whose link ends are kept as <see cref="Lost"/> for a while.
/// </summary>
public sealed class VoiceModule : IPhoneLinkModule, IPhoneLinkMessageHandler, IDisposable
{
    private readonly VoiceMixer _mixer;
    private readonly object _gate = new();
    private readonly List<VoicePhone> _phones = new();
    private readonly List<LostPhone> _lost = new();
    private readonly CancellationTokenSource _stop = new();
    private string? _pcDevice;

    public VoiceModule(VoiceMixer mixer) => _mixer = mixer;

    public string CapabilityId => VoiceWire.Capability;
    public int ProtocolVersion => VoiceWire.ProtocolVersion;

    /// <summary>The cleanup model; null is <see cref="DpdfNetFilter.DefaultModelPath"/>.</summary>
    public string? ModelPath { get; init; }

    public IReadOnlyList<VoicePhone> Phones
    {
        get { lock (_gate) return _phones.ToArray(); }
    }

    public IReadOnlyList<LostPhone> Lost
    {
        get { lock (_gate) return _lost.ToArray(); }
    }

    /// <summary>A phone came or went, or something about one changed.</summary>
    public event Action? Changed;

    public event Action<LostPhone>? PhoneLost;

    /// <summary>A phone's speaker started playing the PC sound; carries the phone's name.</summary>
    public event Action<string>? SpeakerStarted;

    // ------------------------------------------------------------ link

    public async Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct)
    {
        var phone = new VoicePhone(peer);
        VoicePhone? old;
        string? device;
        lock (_gate)
        {
            // The same phone back on a new link before the old one was noticed gone.
            old = _phones.Find(p => p.Id == phone.Id);
            if (old is not null)
                _phones.Remove(old);
            _phones.Add(phone);
            _lost.RemoveAll(l => l.Id == phone.Id);
            device = _pcDevice;
        }

        if (old is not null)
            Drop(old);
        _mixer.Add(phone);
        Changed?.Invoke();
        if (device is not null)
            await TellAsync(phone, new { type = "voice.device", name = device });
    }

    public void OnPeerDisconnected(PeerContext peer)
    {
        LostPhone lost;
        VoicePhone? phone;
        lock (_gate)
        {
            phone = _phones.Find(p => p.Peer == peer);
            if (phone is null)
                return;
            _phones.Remove(phone);
            lost = new LostPhone(phone.Id, phone.Name, phone.Live, DateTimeOffset.UtcNow);
            _lost.RemoveAll(l => l.Id == lost.Id);
            _lost.Add(lost);
        }

        Drop(phone);
        PhoneLinkLog.Info($"{phone.Name}: lost{(lost.WasLive ? " while live" : "")}");
        PhoneLost?.Invoke(lost);
        Changed?.Invoke();
    }

    public async Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct)
    {
        if (Find(peer) is not { } phone)
            return;
        try
        {
            if (channel.Name == VoiceWire.MicChannel)
                await RunMicAsync(phone, channel, ct);
            else if (channel.Name == VoiceWire.SpeakerChannel)
                await RunSpeakerAsync(phone, channel, ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            PhoneLinkLog.Error($"{phone.Name}: {channel.Name}", e);
        }
    }

    /// <summary>Takes the phone's <c>voice.state</c> report: its call state and its cleanup switch.</summary>
    public Task OnMessageAsync(PeerContext peer, string type, JsonElement message, CancellationToken ct)
    {
        if (type != "voice.state" || Find(peer) is not { } phone)
            return Task.CompletedTask;
        if (Flag(message, "live") is { } live)
            phone.Live = live;
        // The model loads in the background: the link's messages and frames do not wait for it.
        if (Flag(message, "ai") is { } ai)
            _ = ApplyAiAsync(phone, ai);
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------ switches

    /// <summary>Mutes every phone when any live phone is heard, else unmutes every phone.</summary>
    public async Task ToggleMuteAllAsync()
    {
        var phones = Phones;
        var mute = phones.Any(p => p.Live && !p.Muted);
        foreach (var p in phones)
            await SetMutedAsync(p, mute);
    }

    /// <summary>Lets the phone's audio through the mixer or not, and tells the phone.</summary>
    public async Task SetMutedAsync(VoicePhone phone, bool muted)
    {
        phone.Muted = muted;
        Changed?.Invoke();
        await TellAsync(phone, new { type = "voice.mute", muted });
    }

    /// <summary>Turns voice cleanup on or off for every phone and tells them.</summary>
    public async Task SetAiAsync(bool on)
    {
        foreach (var p in Phones)
        {
            await ApplyAiAsync(p, on);
            await TellAsync(p, new { type = "voice.ai", on });
        }
    }

    /// <summary>Asks every phone to open or close its speaker channel.</summary>
    public async Task SetSpeakerAsync(bool on)
    {
        foreach (var p in Phones)
            await TellAsync(p, new { type = "voice.speaker", on });
    }

    /// <summary>Tells every phone, now and on connect, the microphone name apps pick.</summary>
    public async Task SetPcDeviceAsync(string appMicName)
    {
        lock (_gate)
            _pcDevice = appMicName;
        foreach (var p in Phones)
            await TellAsync(p, new { type = "voice.device", name = appMicName });
    }

    /// <summary>Forgets lost phones that have been gone for <paramref name="after"/> or longer.</summary>
    public void ExpireLost(TimeSpan after)
    {
        int n;
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
            n = _lost.RemoveAll(l => now - l.LostAt >= after);
        if (n > 0)
            Changed?.Invoke();
    }

    // ------------------------------------------------------------ channels

    /// <summary>
    /// <c>voice.config</c> (answered with <c>voice.accept</c>, or refused and closed), then audio
    /// frames into the phone's buffer at 48 kHz. Frames before any config are
    /// <see cref="AudioConfig.MicDefault"/>.
    /// </summary>
    private async Task RunMicAsync(VoicePhone phone, LinkChannel channel, CancellationToken ct)
    {
        var config = AudioConfig.MicDefault;
        var resampler = new LinearResampler(config.Rate, VoiceWire.Rate, 1);
        var at48 = new List<float>();
        phone.MicChannelOpen = true;
        Changed?.Invoke();
        try
        {
            while (await channel.ReadAsync(ct) is { } frame)
            {
                if (frame.Type == FrameType.AudioConfig)
                {
                    if (ParseConfig(frame.Payload) is not { IsSupported: true } offered)
                    {
                        PhoneLinkLog.Warn($"{phone.Name}: mic format refused: {System.Text.Encoding.UTF8.GetString(frame.Payload.Span)}");
                        await TellAsync(phone, new { type = "voice.refused", channel = channel.Name, reason = "unsupported config" });
                        channel.Close();
                        return;
                    }

                    config = offered;
                    resampler = new LinearResampler(config.Rate, VoiceWire.Rate, 1);
                    await channel.SendAsync(FrameType.AudioConfig, VoiceWire.ConfigJson(config.Rate, config.Channels), ct);
                }
                else if (frame.Type == FrameType.AudioFrame)
                {
                    var (_, pcm) = VoiceWire.ParseFrame(frame.Payload);
                    at48.Clear();
                    resampler.Process(VoiceWire.S16ToMonoFloat(pcm.Span, config.Channels), at48);
                    phone.Buffer.Push(at48.ToArray());
                    if (phone.MarkReceived())
                        Changed?.Invoke();
                }
            }
        }
        finally
        {
            phone.MicChannelOpen = false;
            phone.Buffer.Clear();
            phone.ResetFilter();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// <c>voice.config</c> of the PC sound, then the PC sound as audio frames until the phone
    /// closes the channel.
    /// </summary>
    private async Task RunSpeakerAsync(VoicePhone phone, LinkChannel channel, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        using var pc = new PcSoundCapture();
        phone.SpeakerOn = true;
        try
        {
            Changed?.Invoke();
            SpeakerStarted?.Invoke(phone.Name);
            await channel.SendAsync(FrameType.AudioConfig, VoiceWire.ConfigJson(VoiceWire.Rate, 1), cts.Token);
            var reading = DrainAsync(channel, cts.Token);
            var sending = SendPcSoundAsync(pc, channel, cts.Token);
            await Task.WhenAny(reading, sending);
            cts.Cancel();
            try
            {
                await Task.WhenAll(reading, sending);
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            phone.SpeakerOn = false;
            Changed?.Invoke();
        }
    }

    /// <summary>The phone sends nothing on its speaker channel; this ends when it closes.</summary>
    private static async Task DrainAsync(LinkChannel channel, CancellationToken ct)
    {
        while (await channel.ReadAsync(ct) is not null)
        {
        }
    }

    private static async Task SendPcSoundAsync(PcSoundCapture pc, LinkChannel channel, CancellationToken ct)
    {
        long sent = 0;
        await foreach (var block in pc.Blocks.ReadAllAsync(ct))
        {
            var pts = (ulong)(sent * 1_000_000 / VoiceWire.Rate);
            await channel.SendAsync(FrameType.AudioFrame, VoiceWire.BuildFrame(pts, block), ct);
            sent += block.Length;
        }
    }

    // ------------------------------------------------------------ helpers

    private VoicePhone? Find(PeerContext peer)
    {
        lock (_gate)
            return _phones.Find(p => p.Peer == peer);
    }

    /// <summary>Cleanup on or off for one phone, without telling it (the model loads off the caller's thread).</summary>
    private async Task ApplyAiAsync(VoicePhone phone, bool on)
    {
        if (phone.Ai == on)
            return;
        phone.Ai = on;
        Changed?.Invoke();
        var filter = on ? await Task.Run(() => DpdfNetFilter.TryCreate(ModelPath)) : null;
        phone.SetFilter(filter);
    }

    private void Drop(VoicePhone phone)
    {
        _mixer.Remove(phone);
        phone.Close();
    }

    /// <summary>A phone that cannot be told (its link is going) is logged, not thrown.</summary>
    private static async Task TellAsync(VoicePhone phone, object message)
    {
        try
        {
            await phone.Peer.SendJsonAsync(message);
        }
        catch (Exception e)
        {
            PhoneLinkLog.Warn($"{phone.Name}: could not send {JsonSerializer.Serialize(message)}: {e.Message}");
        }
    }

    private static AudioConfig? ParseConfig(ReadOnlyMemory<byte> json)
    {
        try
        {
            return VoiceWire.ParseConfig(json.Span);
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    private static bool? Flag(JsonElement message, string name) =>
        message.ValueKind == JsonValueKind.Object && message.TryGetProperty(name, out var v)
            && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : null;

    public void Dispose()
    {
        _stop.Cancel();
        VoicePhone[] phones;
        lock (_gate)
        {
            phones = _phones.ToArray();
            _phones.Clear();
        }

        foreach (var p in phones)
            Drop(p);
    }
}
