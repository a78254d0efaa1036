/*
 * Plays the phone's side of a PhoneLink connection over TLS on loopback for tests. ConnectAsync
 * connects, exchanges hellos and returns once the host answered; a background pump answers pings
 * and records every other frame, which FrameAsync, JsonAsync and Got search by polling.
 * SendToneAsync streams a generated sine as audio frames at close to real-time pace.
 */
using System.Text.Json;
using PhoneLink.Core;

namespace MicDock.Host.Tests;

/// <summary>The phone's side of a link, played by a test over TLS on loopback.</summary>
internal sealed class TestPhone : IDisposable
{
    /// <summary>
    /// The deadline for connecting, for each FrameAsync wait and for VoiceTests' Until.
    /// </summary>
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);
    private readonly LinkConnection _conn;
    /// <summary>
    /// Frames in arrival order, never removed, so a wait can match a frame that came before it
    /// started; locked between the pump and readers.
    /// </summary>
    private readonly List<LinkFrame> _seen = new();

    private TestPhone(LinkConnection conn)
    {
        _conn = conn;
        _ = Task.Run(PumpAsync);
    }

    public static async Task<TestPhone> ConnectAsync(int port, DeviceIdentity id, string name = "Pixel")
    {
        using var cts = new CancellationTokenSource(Patience);
        var phone = new TestPhone(await Tls.ConnectAsync("127.0.0.1", port, id, cts.Token));
        // The hello reply only comes when the host treats this identity as pinned; otherwise the
        // host sends pairing messages and this wait times out.
        await phone.SendJsonAsync(new { type = "hello", name, model = "Pixel 8", app = "1.0", caps = new Dictionary<string, int> { ["voice"] = 1 } });
        await phone.JsonAsync("hello");
        return phone;
    }

    public Task SendJsonAsync(object message) => _conn.SendJsonAsync(message);
    public Task SendAsync(byte channel, byte type, ReadOnlyMemory<byte> payload) => _conn.SendAsync(channel, type, payload);

    /// <summary>The first frame (seen so far or yet to come) that matches.</summary>
    public async Task<LinkFrame> FrameAsync(Func<LinkFrame, bool> match)
    {
        // Polls every 10 ms until a match or until Patience has passed.
        var end = DateTime.UtcNow + Patience;
        while (true)
        {
            lock (_seen)
                foreach (var f in _seen)
                    if (match(f)) return f;
            if (DateTime.UtcNow > end) throw new TimeoutException("The phone was not sent what the test waited for");
            await Task.Delay(10);
        }
    }

    public bool Got(Func<LinkFrame, bool> match)
    {
        lock (_seen) return _seen.Any(match);
    }

    public async Task<JsonElement> JsonAsync(string type) =>
        Parse((await FrameAsync(f => f.Type == FrameType.Json && Parse(f).GetProperty("type").GetString() == type)).Payload);

    public static JsonElement Parse(LinkFrame f) => Parse(f.Payload);
    /// <summary>
    /// Cloned so the element stays usable after the parsed document is released.
    /// </summary>
    public static JsonElement Parse(ReadOnlyMemory<byte> json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>Sends <paramref name="seconds"/> of a sine at 16 kHz in 10 ms frames, paced a little ahead of real time.</summary>
    public async Task SendToneAsync(byte channel, double seconds, double hz = 1000, double amplitude = 0.5)
    {
        // 160 samples at 16 kHz are 10 ms, so seconds times 100 frames are sent: 0.6 s gives 60
        // frames.
        const int rate = 16000, n = 160;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int k = 0; k < seconds * 100; k++)
        {
            var s = new short[n];
            for (int i = 0; i < n; i++)
                s[i] = (short)(amplitude * 32767 * Math.Sin(2 * Math.PI * hz * (k * n + i) / rate));
            // The frame timestamp grows by 10,000 per frame.
            await SendAsync(channel, FrameType.AudioFrame, MicDock.Host.Audio.VoiceWire.BuildFrame((ulong)k * 10_000, s));
            // Stays up to 30 ms ahead of the clock: at frame 10 with 50 ms gone, ahead is 100 - 30
            // - 50 = 20, so it waits 20 ms.
            var ahead = k * 10 - 30 - clock.ElapsedMilliseconds;
            if (ahead > 0) await Task.Delay((int)ahead);
        }
    }

    private async Task PumpAsync()
    {
        try
        {
            while (await _conn.ReadAsync() is { } f)
                if (f.Type == FrameType.Ping) await _conn.SendAsync(f.Channel, FrameType.Pong, f.Payload);
                else lock (_seen) _seen.Add(f);
        }
        catch (Exception) { }
    }

    public void Dispose() => _conn.Dispose();
}
