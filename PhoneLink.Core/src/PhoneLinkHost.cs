/*
 * Accepts TLS links from phones, lets pinned phones in as peers and pairs new ones, then routes
 * each link's frames to the modules. StartAsync binds the first free port, makes an invite and
 * starts the accept loop; each accepted socket runs RunLinkAsync, which reads the hello, either
 * calls BecomePeerAsync or StartPairingAsync, then feeds every frame to HandleFrameAsync until the
 * link ends and EndLink tidies up. _gate guards the session list, the task list and the current
 * invite, while each Session's channel map is locked on itself. After a successful pairing,
 * Session.PeerReady holds back media and module messages until the peer is fully set up.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Makaretu.Dns;

namespace PhoneLink.Core;

/// <summary>
/// The PC end of PhoneLink: listens, lets pinned phones in as peers of every module, pairs new
/// phones through the invite, keeps links alive and routes channels and messages to the modules.
/// </summary>
public sealed class PhoneLinkHost : IAsyncDisposable
{
    private readonly PhoneLinkHostOptions _opt;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Guards _sessions, _tasks and _invite, which the accept loop, link tasks, timers and public
    /// callers all touch.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Session> _sessions = new();
    /// <summary>
    /// Holds the accept loop and each link task so DisposeAsync can wait for them; finished ones
    /// are pruned in AcceptLoopAsync.
    /// </summary>
    private readonly List<Task> _tasks = new();
    private TcpListener? _listener;
    private MulticastService? _mdns;
    private ServiceDiscovery? _sd;
    private PairingInvite _invite;

    public PhoneLinkHost(PhoneLinkHostOptions options)
    {
        _opt = options;
        // StartAsync replaces this through InvalidateInvite once Port is known, because the invite
        // URI carries the port.
        _invite = new PairingInvite("", "");
    }

    /// <summary>
    /// The port actually bound by StartAsync, which may be above BasePort when earlier ports were
    /// taken.
    /// </summary>
    public int Port { get; private set; }
    public bool IsAdvertising { get; private set; }
    public string PcName => _opt.PcName;
    /// <summary>Phones that show the current invite token are heard only while this is true.</summary>
    public bool PairingWindowOpen { get; set; }
    /// <summary>
    /// Read under the lock because InvalidateInvite can swap the invite from a link task during
    /// pairing.
    /// </summary>
    public PairingInvite CurrentInvite { get { lock (_gate) return _invite; } }

    public IReadOnlyList<PeerContext> Peers
    {
        // Sessions still at the hello or pairing stage have no Peer and are left out; the list is
        // a copy, so callers can enumerate it outside the lock.
        get { lock (_gate) return _sessions.Where(s => s.Peer is not null).Select(s => s.Peer!).ToList(); }
    }

    public event Action<PairingRequest>? PairingRequested;
    public event Action<PairingRequest>? PairingFinished;
    public event Action<PeerContext>? PeerConnected;
    public event Action<PeerContext>? PeerDisconnected;
    public event Action<PairingInvite>? InviteChanged;

    public Task StartAsync()
    {
        var address = _opt.LoopbackOnly ? IPAddress.Loopback : IPAddress.Any;
        // Math.Max makes a PortCount of zero or less still try BasePort once; with BasePort 47641
        // and PortCount 3 the ports tried are 47641, 47642 and 47643.
        for (var port = _opt.BasePort; port < _opt.BasePort + Math.Max(1, _opt.PortCount); port++)
        {
            var l = new TcpListener(address, port);
            // Only in-use or access-denied errors move on to the next port; any other socket error
            // propagates out of StartAsync.
            try { l.Start(); }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.AddressAlreadyInUse or SocketError.AccessDenied)
            {
                PhoneLinkLog.Info($"Port {port} is taken");
                continue;
            }
            _listener = l;
            Port = port;
            break;
        }
        if (_listener is null)
            throw new IOException($"No free port in {_opt.BasePort}..{_opt.BasePort + _opt.PortCount - 1}");
        PhoneLinkLog.Info($"Listening on {address}:{Port}");
        // Called after Port is set so the first invite URI carries the real port.
        InvalidateInvite();
        if (_opt.AdvertiseMdns) StartMdns();
        // The accept loop runs in the background and is registered so DisposeAsync waits for it;
        // StartAsync itself finishes synchronously.
        lock (_gate) _tasks.Add(AcceptLoopAsync(_listener, _stop.Token));
        return Task.CompletedTask;
    }

    /// <summary>Makes a new invite token (the old one stops working) and raises InviteChanged.</summary>
    public void InvalidateInvite()
    {
        // 16 random bytes give a 32-character hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var addrs = _opt.LoopbackOnly ? [IPAddress.Loopback] : LocalAddresses();
        // Each local address is appended as its own addr parameter, and the token comes last.
        var uri = $"phonelink://pair?name={Uri.EscapeDataString(PcName)}&port={Port}&fp={_opt.Identity.Fingerprint}"
                  + string.Concat(addrs.Select(a => "&addr=" + a)) + "&token=" + token;
        var invite = new PairingInvite(token, uri);
        // Swapped under the lock, but the event is raised after it is released, so handlers run
        // without holding _gate.
        lock (_gate) _invite = invite;
        InviteChanged?.Invoke(invite);
    }

    /// <summary>Forgets a phone and drops its link if it is connected.</summary>
    public bool Unpair(string fingerprint)
    {
        // The pin goes first so the phone cannot come back in as pinned while its link is being
        // dropped.
        var removed = _opt.Pins.Unpin(fingerprint);
        lock (_gate)
            foreach (var s in _sessions.Where(s => s.Conn.PeerFingerprint == fingerprint)) s.Conn.Dispose();
        // Reports only whether a pin was removed, whether or not a link was connected.
        return removed;
    }

    /// <summary>
    /// IPv4 unicast addresses of interfaces that are up and not loopback; a
    /// NetworkInformationException yields an empty list, so the invite then has no addr entries.
    /// </summary>
    private static IPAddress[] LocalAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
        }
        catch (NetworkInformationException) { return []; }
    }

    private void StartMdns()
    {
        try
        {
            _mdns = new MulticastService();
            _sd = new ServiceDiscovery(_mdns);
            // The instance name falls back to PcName; the advertised port is the bound one.
            var profile = new ServiceProfile(_opt.MdnsInstanceName ?? PcName, "_phonelink._tcp", (ushort)Port);
            // Publishes the same fingerprint that the invite URI carries.
            profile.AddProperty("fp", _opt.Identity.Fingerprint);
            profile.AddProperty("name", PcName);
            _sd.Advertise(profile);
            _mdns.Start();
            IsAdvertising = true;
        }
        catch (Exception e) { PhoneLinkLog.Error("mDNS", e); }
    }

    // ------------------------------------------------------------------ links

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            // Cancellation or a stopped listener ends the loop, while a socket error on one accept
            // is logged and the loop goes on.
            try { tcp = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException e) { PhoneLinkLog.Error("accept", e); continue; }
            // Each link gets its own task so a slow TLS handshake never holds up the next accept;
            // CancellationToken.None makes Task.Run always start it, and the link watches ct
            // itself.
            var t = Task.Run(() => RunLinkAsync(tcp, ct), CancellationToken.None);
            // Pruning finished tasks keeps the list from growing with every connection over the
            // host's life.
            lock (_gate) { _tasks.RemoveAll(x => x.IsCompleted); _tasks.Add(t); }
        }
    }

    /// <summary>
    /// Per-link state, created once TLS succeeds and removed in EndLink.
    /// </summary>
    private sealed class Session(LinkConnection conn)
    {
        public LinkConnection Conn { get; } = conn;
        /// <summary>
        /// Set only in BecomePeerAsync, after the PC's hello went out; null while the link is at
        /// hello or pairing, which makes HandleFrameAsync ignore channel and module messages.
        /// </summary>
        public PeerContext? Peer;
        /// <summary>
        /// Non-null while a pairing request is pending; HandleFrameAsync then routes only pair.*
        /// messages to it.
        /// </summary>
        public PairingRequest? Pairing;
        public Timer? PairingTimer;
        /// <summary>
        /// Assigned right after the first frame parses, before anything that reads it runs.
        /// </summary>
        public Hello Hello = null!;
        /// <summary>
        /// Already complete for pinned phones; a successful pairing replaces it with the task that
        /// makes the peer, and frame handling and EndLink await it.
        /// </summary>
        public Task PeerReady = Task.CompletedTask;
        /// <summary>
        /// Milliseconds from TickCount64, refreshed for each frame read and compared by KeepAlive.
        /// </summary>
        public long LastHeard = Environment.TickCount64;
        /// <summary>
        /// Open channels keyed by channel id; every access locks the dictionary itself, since the
        /// read loop and channel tasks both change it.
        /// </summary>
        public readonly Dictionary<byte, LinkChannel> Channels = new();
    }

    private sealed record Hello(string Name, string Model, string App, string? Token);

    private async Task RunLinkAsync(TcpClient tcp, CancellationToken ct)
    {
        LinkConnection conn;
        // A failed handshake is only logged; no session exists yet, so there is nothing else to
        // undo.
        try { conn = await Tls.AcceptAsync(tcp, _opt.Identity, ct).ConfigureAwait(false); }
        catch (Exception e) { PhoneLinkLog.Warn("TLS handshake failed: " + e.Message); return; }

        var s = new Session(conn);
        lock (_gate) _sessions.Add(s);
        // Ticks at a third of IdleTimeout, for example every 5 s with the default 15 s, and is
        // disposed when the link method exits.
        using var keepAlive = new Timer(_ => KeepAlive(s), null, _opt.IdleTimeout / 3, _opt.IdleTimeout / 3);
        try
        {
            // The first frame must be a JSON hello on the control channel; anything else, or the
            // link ending, returns and the finally block closes the link.
            var first = await conn.ReadAsync(ct).ConfigureAwait(false);
            if (first is not { Channel: Channels.Control, Type: FrameType.Json } f
                || ParseHello(f.Payload) is not { } hello)
            {
                PhoneLinkLog.Warn("Link closed: no hello");
                return;
            }
            s.Hello = hello;
            // A pinned fingerprint becomes a peer at once; otherwise pairing starts, and a refusal
            // returns so the link closes.
            if (_opt.Pins.IsPinned(conn.PeerFingerprint))
                await BecomePeerAsync(s, ct).ConfigureAwait(false);
            else if (!await StartPairingAsync(s, ct).ConfigureAwait(false))
                return;

            // Reads until ReadAsync returns null when the link ends.
            while (await conn.ReadAsync(ct).ConfigureAwait(false) is { } frame)
            {
                // Every frame counts as a sign of life, including the phone's Pong replies to
                // KeepAlive's pings.
                s.LastHeard = Environment.TickCount64;
                await HandleFrameAsync(s, frame, ct).ConfigureAwait(false);
            }
        }
        catch (FramingException e) { PhoneLinkLog.Warn("Link closed, bad frame: " + e.Message); }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException or JsonException) { }
        catch (Exception e) { PhoneLinkLog.Error("link", e); }
        finally
        {
            // A peer still being made after pairing is finished first, so modules hear of a
            // disconnect only after the connect.
            await s.PeerReady.ConfigureAwait(false);
            // Runs for every session that got past TLS, however the link ended.
            EndLink(s);
        }
    }

    /// <summary>
    /// Accepts only a JSON object whose type is hello; a missing name becomes Phone, missing model
    /// and app become empty, and token stays null when absent, and malformed JSON gives null.
    /// </summary>
    private static Hello? ParseHello(ReadOnlyMemory<byte> json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object || Str(r, "type") != "hello") return null;
            return new Hello(Str(r, "name") ?? "Phone", Str(r, "model") ?? "", Str(r, "app") ?? "", Str(r, "token"));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Null when the property is missing or not a JSON string, so numbers or objects never pass as
    /// text.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private void KeepAlive(Session s)
    {
        // With the default 15 s timeout, a link last heard 16000 ms ago is dropped here; disposal
        // ends its read loop and so the link.
        if (Environment.TickCount64 - s.LastHeard > _opt.IdleTimeout.TotalMilliseconds)
        {
            PhoneLinkLog.Warn($"Link to {s.Hello?.Name} silent; dropping it");
            s.Conn.Dispose();
            return;
        }
        // Ping send failures are swallowed by the empty continuation; a dead link is caught by the
        // silence check on a later tick.
        _ = s.Conn.SendAsync(Channels.Control, FrameType.Ping, ReadOnlyMemory<byte>.Empty).ContinueWith(_ => { }, TaskScheduler.Default);
    }

    private async Task BecomePeerAsync(Session s, CancellationToken ct)
    {
        var h = s.Hello;
        var peer = new PeerContext(s.Conn, h.Name, h.Model, h.App);
        // Records the name the phone gave this time against its pin.
        _opt.Pins.Touch(peer.Fingerprint, h.Name);
        // Maps capability id to protocol version; each module's extra caps are added after its own
        // entry, and a later key overwrites an earlier one with the same name.
        var caps = new Dictionary<string, int>();
        foreach (var m in _opt.Modules)
        {
            caps[m.CapabilityId] = m.ProtocolVersion;
            if (m is IPhoneLinkExtraCaps extra)
                foreach (var (k, v) in extra.ExtraCaps) caps[k] = v;
        }
        // The PC's hello goes out before Peer is set, and HandleFrameAsync drops non-pairing
        // messages until Peer is set.
        await s.Conn.SendJsonAsync(new { type = "hello", name = PcName, fingerprint = _opt.Identity.Fingerprint, caps }, ct).ConfigureAwait(false);
        // Set before the modules are told, so a channel.open read meanwhile already finds the
        // peer.
        s.Peer = peer;
        foreach (var m in _opt.Modules)
        {
            // Modules are told one at a time in list order; a failing module is logged and the
            // rest are still told.
            try { await m.OnPeerConnectedAsync(peer, ct).ConfigureAwait(false); }
            catch (Exception e) { PhoneLinkLog.Error($"{m.CapabilityId} connect", e); }
        }
        PhoneLinkLog.Info($"Peer connected: {peer.Name} ({peer.Model}, {peer.Transport})");
        // Raised only after every module has had OnPeerConnectedAsync.
        PeerConnected?.Invoke(peer);
    }

    private async Task HandleFrameAsync(Session s, LinkFrame f, CancellationToken ct)
    {
        // A Ping on any channel is answered on the control channel; a Pong only refreshed
        // LastHeard.
        if (f.Type == FrameType.Ping) { await s.Conn.SendAsync(Channels.Control, FrameType.Pong, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false); return; }
        if (f.Type == FrameType.Pong) return;
        if (f.Channel != Channels.Control)
        {
            // Media frames wait until a just-paired peer is ready, then go to the open channel
            // with that id; frames for unknown ids are dropped.
            await s.PeerReady.ConfigureAwait(false);
            LinkChannel? ch;
            lock (s.Channels) s.Channels.TryGetValue(f.Channel, out ch);
            ch?.Deliver(f);
            return;
        }
        // Only JSON is acted on from the control channel.
        if (f.Type != FrameType.Json) return;
        // Malformed JSON throws JsonException, which RunLinkAsync catches quietly and which ends
        // the link.
        using var doc = JsonDocument.Parse(f.Payload);
        var msg = doc.RootElement;
        var type = Str(msg, "type") ?? "";
        // While pairing, only pair.confirm, pair.reject and pair.cancel do anything; other
        // messages are dropped.
        if (s.Pairing is { } req)
        {
            switch (type)
            {
                // A confirm re-checks rather than ending, since pairing also needs the PC's
                // approval.
                case "pair.confirm": req.PhoneConfirmed = true; OnPairingChange(s, req, null); break;
                case "pair.reject": OnPairingChange(s, req, PairingOutcome.Rejected); break;
                case "pair.cancel": OnPairingChange(s, req, PairingOutcome.CancelledByPhone); break;
            }
            return;
        }
        await s.PeerReady.ConfigureAwait(false);
        // A session that never became a peer ignores channel and module messages.
        if (s.Peer is not { } peer) return;
        if (type == "channel.open") OpenChannel(s, peer, msg, ct);
        else if (type == "channel.close")
        {
            LinkChannel? ch = null;
            // The id must fit in a byte; the channel is removed under the lock and its reads ended
            // outside it, with no close sent back since the phone closed it.
            if (msg.TryGetProperty("id", out var id) && id.TryGetByte(out var n))
                lock (s.Channels) s.Channels.Remove(n, out ch);
            ch?.MarkClosed();
        }
        else if (ModuleFor(type) is IPhoneLinkMessageHandler handler)
        {
            try { await handler.OnMessageAsync(peer, type, msg, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { PhoneLinkLog.Error("message " + type, e); }
        }
    }

    /// <summary>
    /// Matches the capability exactly or as a dot prefix: voice.mic matches voice, voicex does not;
    /// the first module in Modules order wins.
    /// </summary>
    private IPhoneLinkModule? ModuleFor(string name) =>
        _opt.Modules.FirstOrDefault(m => name == m.CapabilityId || name.StartsWith(m.CapabilityId + ".", StringComparison.Ordinal));

    private void OpenChannel(Session s, PeerContext peer, JsonElement msg, CancellationToken ct)
    {
        var name = Str(msg, "name") ?? "";
        var module = ModuleFor(name);
        // Refused when id is missing, not a byte, the control id, or when no module owns the name.
        if (!msg.TryGetProperty("id", out var idEl) || !idEl.TryGetByte(out var id) || id == Channels.Control || module is null)
        {
            PhoneLinkLog.Warn($"Channel {name} refused");
            // Tells the phone the channel is closed.
            _ = peer.SendJsonAsync(new { type = "channel.close", id = idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt32() : 0 }, ct);
            return;
        }
        var ch = new LinkChannel(peer, id, name);
        lock (s.Channels)
        {
            // Reopening an id that is still open ends the old channel's reads before the new one
            // takes its place.
            if (s.Channels.Remove(id, out var old)) old.MarkClosed();
            s.Channels[id] = ch;
        }
        // The module runs on its own task because it reads frames that this link's read loop
        // delivers; awaiting it here would stall that loop.
        _ = Task.Run(async () =>
        {
            try { await module.OnChannelAsync(peer, ch, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception e) { PhoneLinkLog.Error($"channel {name}", e); }
            finally
            {
                // Removes the entry only if it is still this channel, so a newer channel reopened
                // on the same id stays.
                lock (s.Channels) if (s.Channels.TryGetValue(id, out var cur) && cur == ch) s.Channels.Remove(id);
                // Tells the phone, unless the channel was already marked closed by the phone or
                // EndLink.
                ch.Close();
            }
        }, CancellationToken.None);
    }

    private void EndLink(Session s)
    {
        // Disposed first so sends in progress fail fast and no more frames arrive.
        s.Conn.Dispose();
        lock (_gate) _sessions.Remove(s);
        // A pending pairing ends as Disconnected, which sends nothing because the link is gone.
        if (s.Pairing is { } req) OnPairingChange(s, req, PairingOutcome.Disconnected);
        List<LinkChannel> chans;
        // Channels are snapshotted and cleared under the lock, then closed outside it.
        lock (s.Channels) { chans = s.Channels.Values.ToList(); s.Channels.Clear(); }
        foreach (var c in chans) c.MarkClosed();
        // Sessions that never became peers stop here, so modules hear only disconnects of peers
        // they heard connect.
        if (s.Peer is not { } peer) return;
        foreach (var m in _opt.Modules)
        {
            // Each module is told; a failing one is logged and the rest still run.
            try { m.OnPeerDisconnected(peer); }
            catch (Exception e) { PhoneLinkLog.Error($"{m.CapabilityId} disconnect", e); }
        }
        PhoneLinkLog.Info($"Peer disconnected: {peer.Name}");
        PeerDisconnected?.Invoke(peer);
    }

    // ---------------------------------------------------------------- pairing

    /// <summary>False when the phone was refused and the link is to be closed.</summary>
    private async Task<bool> StartPairingAsync(Session s, CancellationToken ct)
    {
        // Refused when PairingWindowOpen is false, the phone sent no token, or it differs from the
        // current invite's.
        var h = s.Hello;
        var token = CurrentInvite.Token;
        if (!PairingWindowOpen || string.IsNullOrEmpty(h.Token) || h.Token != token)
        {
            PhoneLinkLog.Warn($"Unpaired phone {h.Name} refused: {(h.Token is null ? "no invite token" : "wrong token or pairing closed")}");
            // The phone is told TokenRejected; returning false makes RunLinkAsync close the link.
            await s.Conn.SendJsonAsync(new { type = "pair.result", outcome = nameof(PairingOutcome.TokenRejected) }, ct).ConfigureAwait(false);
            return false;
        }
        // The token is single-use: the QR shows a new one from now on.
        InvalidateInvite();
        // The code is computed from both certificates, the PC's raw bytes and the phone's.
        var code = PairingRequest.ComputeCode(_opt.Identity.Certificate.RawData, s.Conn.PeerCertificate);
        // The callback routes the request's own approve or decline back through OnPairingChange
        // for this session.
        var req = new PairingRequest(s.Conn.PeerFingerprint, code, h.Name, h.Model, h.App, (r, o) => OnPairingChange(s, r, o));
        s.Pairing = req;
        // One-shot timer that ends the request as TimedOut; it is disposed once the request ends
        // another way.
        s.PairingTimer = new Timer(_ => OnPairingChange(s, req, PairingOutcome.TimedOut), null, _opt.PairingTimeout, Timeout.InfiniteTimeSpan);
        PhoneLinkLog.Info($"Pairing request from {h.Name}");
        await s.Conn.SendJsonAsync(new { type = "pair.pending", name = PcName }, ct).ConfigureAwait(false);
        PairingRequested?.Invoke(req);
        // With explicit approval off, the PC side approves at once and only the phone's confirm is
        // still needed.
        if (!_opt.RequireExplicitApproval) req.Approve(req.Fingerprint, code);
        return true;
    }

    /// <summary>Moves a request on: null re-checks whether both sides said yes, else ends it so.</summary>
    private void OnPairingChange(Session s, PairingRequest req, PairingOutcome? outcome)
    {
        if (outcome is null)
        {
            // A request that already ended ignores later re-checks.
            if (req.Outcome is not null) return;
            if (!req.PcApproved || !req.PhoneConfirmed)
            {
                // PC approved but phone not yet: the phone is told pair.approved; if the phone
                // confirmed first, nothing is sent until the PC approves.
                if (req.PcApproved) _ = s.Conn.SendJsonAsync(new { type = "pair.approved" }).ContinueWith(_ => { }, TaskScheduler.Default);
                return;
            }
            outcome = PairingOutcome.Paired;
        }
        // TryEnd lets only the first outcome win between the timer, the phone, the PC and a
        // disconnect.
        if (!req.TryEnd(outcome.Value)) return;
        s.PairingTimer?.Dispose();
        PhoneLinkLog.Info($"Pairing with {req.DeviceName}: {outcome}");
        if (outcome == PairingOutcome.Paired)
        {
            // Pinned before becoming a peer, so a reconnect from now on goes straight in.
            _opt.Pins.Pin(new PinnedDevice { Fingerprint = req.Fingerprint, Name = req.DeviceName, Model = req.Model, App = req.AppVersion });
            // Frames after this wait for the peer to be ready, so no channel reaches a module first.
            s.PeerReady = Task.Run(async () =>
            {
                try
                {
                    // The phone gets pair.result before the PC's hello from BecomePeerAsync.
                    await s.Conn.SendJsonAsync(new { type = "pair.result", outcome = outcome.ToString() }).ConfigureAwait(false);
                    await BecomePeerAsync(s, _stop.Token).ConfigureAwait(false);
                }
                catch (Exception e) { PhoneLinkLog.Error("after pairing", e); s.Conn.Dispose(); }
            });
        }
        else if (outcome != PairingOutcome.Disconnected)
        {
            // Other outcomes tell the phone the result and then close the link.
            _ = s.Conn.SendJsonAsync(new { type = "pair.result", outcome = outcome.ToString() })
                .ContinueWith(_ => s.Conn.Dispose(), TaskScheduler.Default);
        }
        // Cleared so later frames take the peer path instead of the pairing one.
        s.Pairing = null;
        PairingFinished?.Invoke(req);
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose returns at once.
        if (_stop.IsCancellationRequested) return;
        // Cancels the accept loop and every link's reads and BecomePeerAsync calls made after
        // pairing.
        _stop.Cancel();
        _listener?.Stop();
        try { _sd?.Dispose(); _mdns?.Stop(); _mdns?.Dispose(); } catch (Exception e) { PhoneLinkLog.Error("mDNS stop", e); }
        IsAdvertising = false;
        List<Task> tasks;
        lock (_gate)
        {
            // Disposing each connection ends its read loop, so link tasks reach EndLink.
            foreach (var s in _sessions) s.Conn.Dispose();
            tasks = _tasks.ToList();
        }
        // Waits at most 5 s for the accept loop and links; a timeout is swallowed.
        try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException) { }
    }
}
