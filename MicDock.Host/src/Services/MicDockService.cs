using System.IO;
using MicDock.Host.Audio;
using NAudio.CoreAudioApi;
using PhoneLink.Core;

namespace MicDock.Host.Services;

/// <summary>
/// Screen-free hosting: load identity and pairings, start the listener, create the
/// voice module, keep the output device current, and expose live state to whatever
/// hosts the service.
/// </summary>
public sealed class MicDockService : IAsyncDisposable
{
    public VoiceMixer Mixer { get; } = new();
    public const string AppName = "MicDock";
    public const int BasePort = 47641;
    public const int PortCount = 9;
    public const int UsbPhonePort = 47640;

    public AppSettings Settings { get; private set; } = new();
    /// <summary>Which hardware is active, and what it's called, from ONE enumeration. Never null.</summary>
    public OutputChoice Choice { get; private set; } = new(MicRoute.None, null, null, "", null);
    private string _devicesKey = "";          // device set the idle watcher is watching
    private readonly object _outputGate = new();
    private System.Threading.Timer? _poll;
    private int _polling;
    private int _disposed;

    /// <summary>True when the app's capture device is the system default microphone.</summary>
    public bool IsDefaultMic { get; private set; }

    // ------------------------------------------------------------ lifecycle

    public event Action? Changed;

    public DeviceIdentity Identity { get; private set; } = null!;
    public PinStore Pins { get; private set; } = null!;
    public PhoneLinkHost Link { get; private set; } = null!;
    public VoiceModule Voice { get; private set; } = null!;
    public VoiceOutput Output { get; private set; } = null!;
    public AdbReverseHelper? Adb { get; private set; }
    public WavRecorder? Recorder { get; private set; }
    public string PcName => Link.PcName;

    /// <summary>
    /// `--loopback`: listen on 127.0.0.1 and do NOT advertise, so a phone on the Wi‑Fi
    /// LAN never sees us. Set by the test harnesses, which drive `adb` + an ADB-forwarded socket
    /// themselves.
    /// </summary>
    public bool LoopbackOnly { get; init; }

    /// <summary>
    /// `--profile DIR`: keep settings, device identity, pairings, and logs there instead of
    /// the default settings directory.
    /// </summary>
    public string? ProfileDir { get; init; }

    /// <summary>
    /// `--no-usb`: never run adb, whether or not USB is enabled.
    /// </summary>
    public bool NoUsb { get; init; }

    /// <summary>
    /// `--adb-serial SERIAL`: forward only to that device, leaving any other phone alone.
    /// Unset, every visible adb device gets the forwarding added.
    /// </summary>
    public string? AdbSerial { get; init; }

    /// <summary>
    /// `--record FILE.wav`: save the exact fixed-rate stream the app receives and sends.
    /// </summary>
    public string? RecordPath { get; init; }

    public async Task StartAsync()
    {
        if (ProfileDir != null) AppSettings.Directory = ProfileDir;
        Directory.CreateDirectory(AppSettings.Directory);
        Settings = AppSettings.Load();
        PhoneLinkLog.Init(AppName, Path.Combine(AppSettings.Directory, "logs"));
        PhoneLinkLog.Info($"MicDock {typeof(MicDockService).Assembly.GetName().Version} starting, pid {Environment.ProcessId}");
        Identity = DeviceIdentity.LoadOrCreate(ProfileDir);
        Pins = new PinStore(Path.Combine(AppSettings.Directory, "pins.json"));

        Voice = new VoiceModule(Mixer);
        Output = new VoiceOutput(Mixer);
        // A failed output is reopened after a one-second pause on a pool thread, with force so the
        // unchanged-device check cannot skip it.
        Output.Failed += () => Task.Run(async () => { await Task.Delay(1000); RefreshOutput(force: true); });
        if (RecordPath is not null) Recorder = new WavRecorder(Mixer, RecordPath);

        // Before the phone can start receiving.
        await Task.Run(() => RefreshOutput(force: true));
        // The output is already open here, so the first phone to connect finds a device to play
        // into.
        Link = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = Identity, Pins = Pins, Modules = new IPhoneLinkModule[] { Voice },
            PcName = Environment.MachineName, MdnsInstanceName = Environment.MachineName + "-MicDock",
            BasePort = BasePort, PortCount = PortCount, LoopbackOnly = LoopbackOnly, AdvertiseMdns = !LoopbackOnly,
            RequireExplicitApproval = !App.PairingAlwaysOpen,
        });
        await Link.StartAsync();
        // Runs after the listener has started, because the adb helper forwards to Link.Port.
        ApplyUsb();

        // The timer rechecks the devices, the default-microphone state and lost phones.
        _poll = new System.Threading.Timer(_ => Poll(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
    }

    // ---------------------------------------------------------- USB / adb

    /// <summary>Starts or stops adb forwarding to match the setting.</summary>
    public void ApplyUsb()
    {
        // The --no-usb flag overrides the saved setting; neither alone turns forwarding on.
        var want = Settings.UsbAutoForward && !NoUsb;
        if (want && Adb == null)
        {
            // The phone is the client on a fixed port; OnlySerial limits forwarding to one device when set.
            Adb = new AdbReverseHelper(Link.Port) { PhonePort = UsbPhonePort, OnlySerial = AdbSerial };
            Adb.DevicesChanged += _ => Changed?.Invoke();
            if (Adb.Available) Adb.Start();
            else PhoneLinkLog.Info("adb not found; USB needs adb.exe next to MicDock or in PATH");
        }
        else if (!want && Adb != null)
        {
            // Dropping the helper lets a later ApplyUsb build a fresh one with the current port
            // and serial.
            Adb.Dispose();
            Adb = null;
        }
        Changed?.Invoke();
    }

    /// <summary>Saves the USB setting and applies it.</summary>
    public void SetUsbAutoForward(bool on)
    {
        Settings.UsbAutoForward = on;
        SaveSettings();
        ApplyUsb();
    }

    /// <summary>"" = automatic. Applied at once.</summary>
    public void SetOutputDevice(string id)
    {
        // A null id is stored as "", which means automatic.
        Settings.OutputDeviceId = id ?? "";
        SaveSettings();
        // Runs off the caller's thread because choosing and opening a device can block; force
        // makes a same-key selection reopen anyway.
        Task.Run(() => RefreshOutput(force: true));
    }

    // ------------------------------------------------------------- misc

    public void SaveSettings()
    {
        try { Settings.Save(); }
        catch (IOException ex) { PhoneLinkLog.Error("save settings", ex); }
    }

    public void RefreshDefaultMicState()
    {
        // The poll timer can still fire while disposal is under way.
        if (_disposed != 0) return;
        var captureId = Choice.CaptureId;
        var isDefault = captureId != null && SoundDevices.IsDefaultCapture(captureId);
        if (isDefault != IsDefaultMic)
        {
            IsDefaultMic = isDefault;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// One poll at a time; errors are logged, not thrown.
    /// </summary>
    private void Poll()
    {
        // A slow refresh can outlast the three-second period; an overlapping tick returns at once
        // instead of queuing.
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            RefreshOutput(false);
            RefreshDefaultMicState();
            // Phones lost for more than two minutes are dropped, after which the status no longer
            // shows reconnecting for them.
            Voice.ExpireLost(TimeSpan.FromMinutes(2));
        }
        catch (Exception ex) { PhoneLinkLog.Error("poll", ex); }
        finally { Interlocked.Exchange(ref _polling, 0); }
    }

    // ---------------------------------------------------------- device choice

    /// <summary>
    /// The one place that turns the user's preference into the app's microphone device,
    /// busy or idle. Called from the poll AND whenever the selection changes, because switching
    /// while a call is playing has to take hold at once, not up to three seconds later.
    /// </summary>
    /// <param name="force">Skips the unchanged-device check (boot, or a selection changed).</param>
    public void RefreshOutput(bool force)
    {
        // Opening and releasing the route is service work, so this lock keeps two calls
        // from racing to create one.
        lock (_outputGate) RefreshOutputLocked(force);
    }

    private void RefreshOutputLocked(bool force)
    {
        if (_disposed != 0) return;
        var choice = SoundDevices.Choose(Settings.OutputDeviceId);
        // One key covers route, render and capture ids, so a change to any of them counts as a
        // device change.
        var key = $"{choice.Route}|{choice.RenderId}|{choice.CaptureId}";
        // Device-loss detection. `Output.IsDeviceOpen` is lifecycle state, but device-LOSS
        // (unplug / disable) must poll the real enumeration — a callback is allowed to miss it.
        if (!force && key == _devicesKey && (choice.RenderId is null || Output.IsDeviceOpen)) return;   // nothing changed
        // The key is stored before opening, so a failed open is retried only through Output.Failed
        // or a later device change.
        _devicesKey = key;
        Choice = choice;
        IsDefaultMic = choice.CaptureId is not null && SoundDevices.IsDefaultCapture(choice.CaptureId);

        var device = choice.RenderId is not null ? SoundDevices.Open(choice.RenderId) : null;
        // A null device means playback runs on the software clock.
        Output.Open(device, 30);

        PhoneLinkLog.Info($"Route {choice.Route}: output {choice.RenderName ?? "(software clock)"}, apps pick \"{choice.AppMicName}\"");

        // The module tells the phones now and each new one on connect.
        Voice.SetPcDeviceAsync(choice.AppMicName);
        Changed?.Invoke();
    }

    /// <summary>
    /// Plain-text diagnostics for a support request: which way the audio is going,
    /// how many phones are paired and connected, and what each of them is doing.
    /// </summary>
    public string BuildSupportReport()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"MicDock {typeof(MicDockService).Assembly.GetName().Version} on {Environment.OSVersion.VersionString}");
        sb.AppendLine($"Listen port: {Link.Port}, mDNS: {(Link.IsAdvertising ? "on" : "off")}, PC id: {Identity.ShortId}");
        sb.AppendLine($"Route: {Choice.Route}, output: {Output.DeviceName ?? "software clock"}, apps pick: {Choice.AppMicName}, error: {Output.LastError ?? "-"}");
        sb.AppendLine($"Paired phones: {Pins.All.Count}; connected: {Link.Peers.Count}");
        foreach (var p in Voice.Phones)
            sb.AppendLine($"  {p.Peer.Model} {p.Peer.Transport} app {p.Peer.AppVersion} live={p.Live} muted={p.Muted} ai={p.Ai} buf={p.Buffer.DepthMs}/{p.Buffer.TargetMs} ms underruns={p.Buffer.Underruns} dropped={p.Buffer.DroppedSamples} delay={p.DelayMs} ms");
        // With adb running the path is shown; otherwise "not found" when USB is wanted and "off"
        // when it is not.
        sb.AppendLine($"adb: {Adb?.AdbPath ?? (Settings.UsbAutoForward ? "not found" : "off")}; USB devices: {string.Join(", ", Adb?.Devices.Select(d => d.RawState) ?? [])}");
        return sb.ToString();
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        // The timer goes first so no new poll starts while the rest is torn down.
        _poll?.Dispose(); _poll = null;
        Adb?.Dispose(); Adb = null;
        // Link can be null when StartAsync failed before creating it.
        if (Link is not null) await Link.DisposeAsync();
        // Serialised against the poll's output refresh.
        lock (_outputGate) Output?.Dispose();
        Recorder?.Dispose(); Recorder = null;
        Voice?.Dispose();
        Identity?.Dispose();
    }
}
