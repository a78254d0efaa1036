/*
 * Supplies the doubles shared by the link and pairing tests. TestPhone owns a fresh DeviceIdentity
 * in a temporary folder, opens a TLS LinkConnection to the host and sends hello. It then reads
 * frames, answering each Ping with a Pong, until one matches what the test expects.
 * RecordingModule registers as the "voice" capability and turns each callback into a string on an
 * unbounded channel that tests read in order. Rig starts a PhoneLinkHost on loopback at a random
 * base port with a four-port range, its own identity, a temporary PinStore and the module.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace PhoneLink.Core.Tests;

/// <summary>The phone's side of a link: its own identity, hello, JSON by type (answering Ping).</summary>
sealed class TestPhone : IDisposable
{
    /// <summary>
    /// One bound shared by connecting, frame reads, module events and the Watch waits.
    /// </summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    public DeviceIdentity Id { get; } = DeviceIdentity.LoadOrCreate(Directory.CreateTempSubdirectory("phone").FullName);
    public LinkConnection Conn { get; private set; } = null!;
    public string Fp => Id.Fingerprint;
    /// <summary>
    /// Derived from the host's certificate and the phone's own raw certificate, so it is only valid
    /// after ConnectAsync; the pairing tests expect it to equal the code the host shows.
    /// </summary>
    public string Code => PairingRequest.ComputeCode(Conn.PeerCertificate, Id.Certificate.RawData);

    public async Task<TestPhone> ConnectAsync(int port, string? token = null)
    {
        Conn = await Tls.ConnectAsync("127.0.0.1", port, Id, new CancellationTokenSource(Wait).Token);
        // A null token is sent when none is given, which is how pinned phones connect.
        await Send(new { type = "hello", name = "Pixel", model = "Pixel 8", app = "1.2", caps = new { voice = 1 }, token });
        return this;
    }

    public Task Send(object msg) => Conn.SendJsonAsync(msg);

    /// <summary>The next frame that matches, or null once the link has ended.</summary>
    public async Task<LinkFrame?> Next(Func<LinkFrame, bool> match)
    {
        // One deadline covers the whole loop, including frames skipped as non-matching.
        using var cts = new CancellationTokenSource(Wait);
        while (true)
        {
            LinkFrame? f;
            try { f = await Conn.ReadAsync(cts.Token); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { return null; }
            if (f is not { } fr) return null;
            // Pings are answered here and never passed to match, so tests never see them.
            if (fr.Type == FrameType.Ping) await Conn.SendAsync(0, FrameType.Pong, default);
            else if (match(fr)) return fr;
        }
    }

    public async Task<JsonElement> Expect(string type)
    {
        // Non-matching JSON frames are discarded while searching for the requested type.
        var f = await Next(f => f.Type == FrameType.Json && Json(f).GetProperty("type").GetString() == type);
        return Json(f ?? throw new Xunit.Sdk.XunitException($"link ended before {type}"));
    }

    public async Task<string> Result() => (await Expect("pair.result")).GetProperty("outcome").GetString()!;
    /// <summary>
    /// The match always fails, so this returns only at the end of the link; a link still open at
    /// the deadline fails through cancellation.
    /// </summary>
    public async Task AssertClosed() => Assert.Null(await Next(_ => false));
    /// <summary>
    /// Clone gives an element that does not depend on the parsed document.
    /// </summary>
    static JsonElement Json(LinkFrame f) => JsonDocument.Parse(f.Payload).RootElement.Clone();
    public void Dispose() { Conn?.Dispose(); Id.Dispose(); }
}

/// <summary>A "voice" module that records what reaches it and echoes channel frames.</summary>
sealed class RecordingModule : IPhoneLinkModule, IPhoneLinkMessageHandler
{
    readonly Channel<string> _ev = Channel.CreateUnbounded<string>();
    public string CapabilityId => "voice";
    public int ProtocolVersion => 1;
    /// <summary>
    /// Each call takes one event, in arrival order, and waits at most TestPhone.Wait.
    /// </summary>
    public Task<string> Next() => _ev.Reader.ReadAsync().AsTask().WaitAsync(TestPhone.Wait);
    /// <summary>
    /// True when no unread event is queued.
    /// </summary>
    public bool Quiet => !_ev.Reader.TryPeek(out _);
    void Add(string e) => _ev.Writer.TryWrite(e);

    public Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct) { Add("connect:" + peer.Name); return Task.CompletedTask; }
    public void OnPeerDisconnected(PeerContext peer) => Add("disconnect:" + peer.Name);
    public Task OnMessageAsync(PeerContext peer, string type, JsonElement m, CancellationToken ct) { Add("msg:" + type); return Task.CompletedTask; }

    public async Task OnChannelAsync(PeerContext peer, LinkChannel ch, CancellationToken ct)
    {
        // Echoes each frame until ReadAsync returns null, then records the close.
        while (await ch.ReadAsync(ct) is { } f)
        {
            Add($"frame:{ch.Name}:{Encoding.UTF8.GetString(f.Payload.Span)}");
            await ch.SendAsync(f.Type, f.Payload, ct);
        }
        Add("closed:" + ch.Name);
    }
}

/// <summary>A host on loopback with a real identity and PinStore in a temp folder.</summary>
sealed class Rig : IAsyncDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("pclink").FullName;
    public readonly RecordingModule Module = new();
    public PinStore Pins = null!;
    public PhoneLinkHost Host = null!;
    public int BasePort;
    TcpListener? _blocker;

    public static async Task<Rig> Start(bool explicitApproval = true, TimeSpan? pairingTimeout = null, bool blockFirst = false)
    {
        var r = new Rig { Pins = new PinStore(Path.Combine(Directory.CreateTempSubdirectory("pins").FullName, "pins.json")) };
        // Random base from 40000 to 59999, since the upper bound of Next is exclusive.
        r.BasePort = Random.Shared.Next(40000, 60000);
        // The blocking listener stays open until DisposeAsync, so the host cannot take BasePort.
        if (blockFirst) { r._blocker = new TcpListener(IPAddress.Loopback, r.BasePort); r._blocker.Start(); }
        r.Host = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = DeviceIdentity.LoadOrCreate(r.Dir), Pins = r.Pins, Modules = [r.Module], PcName = "TestPC",
            BasePort = r.BasePort, PortCount = 4, LoopbackOnly = true,
            RequireExplicitApproval = explicitApproval, PairingTimeout = pairingTimeout ?? TimeSpan.FromMinutes(1),
        });
        await r.Host.StartAsync();
        return r;
    }

    public async ValueTask DisposeAsync() { await Host.DisposeAsync(); _blocker?.Stop(); }
}
