/*
 * The main window of the MicDock host shows an on-air lamp, a segmented level meter, the list of
 * phones, a pairing overlay with a QR code and code check, and advanced audio and USB settings.
 * Events from the service's Link, Pins and Voice parts, which may arrive on other threads, are
 * posted to the dispatcher and end in Refresh. Refresh rebuilds all visible state from a fresh
 * MicStatus snapshot. A 66 ms timer runs Tick only while the window is visible; Tick repaints the
 * meter and calls Refresh when the lamp state has moved on. The pairing fields (_request,
 * _pairOpen) decide the overlay and feed Link.PairingWindowOpen, which gates incoming pairing
 * requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MicDock.Host.Audio;
using MicDock.Host.Resources;
using MicDock.Host.Services;
using MicDock.Host.Views;
using PhoneLink.Core;
using QRCoder;

namespace MicDock.Host;

public partial class MainWindow : Window
{
    /// <summary>
    /// Number of meter bars. The colour bands in Tick (green below 16, amber below 21) are fixed
    /// indexes, so they only fit this count of 24.
    /// </summary>
    const int Segments = 24;
    /// <summary>
    /// One Border per bar. They are created once in the constructor and only recoloured afterwards.
    /// </summary>
    readonly Border[] _segs = new Border[Segments];
    readonly MicDockService _svc;
    readonly DispatcherTimer _tick;
    TrayIcon? _tray;
    MuteHotkey? _hotkey;

    /// <summary>
    /// The pending pairing request. Only one is held at a time; any other request is cancelled in
    /// OnPairingRequested.
    /// </summary>
    PairingRequest? _request;
    /// <summary>
    /// Fingerprint and code captured when the prompt was shown, so OnCodeYes approves exactly what
    /// the user saw.
    /// </summary>
    string? _requestFp, _requestCode;
    /// <summary>
    /// Invite URI currently drawn as the QR image, so the image is only regenerated when the URI
    /// changes.
    /// </summary>
    string? _qrFor;
    /// <summary>
    /// _pairOpen means the user opened the overlay. _fillingOutputs mutes OnOutputChanged while
    /// FillOutputs rebuilds the combo.
    /// </summary>
    bool _pairOpen, _fillingOutputs;
    /// <summary>
    /// Lamp state last painted. Null forces ApplyLamp to reapply brushes, which the theme-change
    /// handler relies on.
    /// </summary>
    LampState? _lamp;

    public MainWindow(MicDockService svc)
    {
        _svc = svc;
        InitializeComponent();

        FlowDirection = L.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        for (int i = 0; i < Segments; i++)
        {
            _segs[i] = new Border
            {
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(1.5, 0, 1.5, 0),
            };
            Meter.Children.Add(_segs[i]);
        }

        // Service events can fire off the UI thread, so each handler posts its work to the
        // dispatcher instead of touching controls directly.
        svc.Link.PairingRequested += r => Dispatcher.BeginInvoke(() => OnPairingRequested(r));
        svc.Link.PairingFinished  += r => Dispatcher.BeginInvoke(() => OnPairingFinished(r));

        // Paired, connected or just saw a peer: update the list straight away rather than inside
        // the per-tick refresh, which only runs while this window is visible.
        svc.Link.PeerConnected    += _ => Dispatcher.BeginInvoke(Refresh);
        svc.Link.PeerDisconnected += _ => Dispatcher.BeginInvoke(Refresh);
        svc.Link.InviteChanged    += _ => Dispatcher.BeginInvoke(RefreshPair);
        svc.Pins.Changed          += () => Dispatcher.BeginInvoke(Refresh);
        svc.Voice.Changed         += () => Dispatcher.BeginInvoke(Refresh);
        svc.Voice.PhoneLost       += l  => Dispatcher.BeginInvoke(() => OnPhoneLost(l));
        svc.Voice.SpeakerStarted  += n  => Dispatcher.BeginInvoke(() =>
            _tray?.Toast(L.Get("Toast_SpeakerTitle"), L.Format("Toast_SpeakerBody", n)));
        svc.Changed               += () => Dispatcher.BeginInvoke(Refresh);
        // After a theme change the brushes cached on the lamp are stale. Clearing _lamp makes the
        // next ApplyLamp look them up again from the new resources.
        App.Current.ThemeChanged  += _ => { ApplyChrome(); _lamp = null; Refresh(); };

        // Background priority keeps meter repaints behind input and layout. About 15 repaints per
        // second.
        _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(66), DispatcherPriority.Background, (_, _) => Tick(), Dispatcher);
        // A hidden window does no meter work; showing it restarts the timer.
        IsVisibleChanged += (_, _) => { if (IsVisible) _tick.Start(); else _tick.Stop(); };

        UsbSwitch.IsChecked = svc.Settings.UsbAutoForward;
        FillOutputs();
        Refresh();
    }

    public void AttachTray(TrayIcon tray)
    {
        _tray = tray;
        // The hotkey callback is marshalled to the UI thread. Failures of the mute toggle are
        // logged because nothing awaits this async lambda.
        _hotkey = new MuteHotkey(() => Dispatcher.BeginInvoke(async () =>
        {
            try { await _svc.Voice.ToggleMuteAllAsync(); }
            catch (Exception e) { PhoneLinkLog.Error("hotkey mute", e); }
        }));
        // Runs Refresh again now that _hotkey exists, so its registration matches the current
        // phone count.
        Refresh();
    }

    /// <summary>
    /// Safe to call twice; the second call sees null and does nothing.
    /// </summary>
    public void DisposeHotkey() { _hotkey?.Dispose(); _hotkey = null; }

    // ---------------------------------------------------------------- refresh

    public void Refresh()
    {
        // One snapshot drives the lamp and title, so both agree within a single refresh.
        var st = MicStatus.From(_svc);

        // ---------- lamp
        ApplyLamp(st);

        // ---------- apps & mic
        RefreshApps();

        // ---------- phones
        RefreshPhones(st);
        var phones = _svc.Voice.Phones;
        AiSwitch.IsChecked      = phones.Any(p => p.Ai && p.Live);
        SpeakerSwitch.IsChecked = phones.Any(p => p.SpeakerOn);
        // The global hotkey is only held while at least one phone is connected and is released
        // when the last one leaves.
        var hotkeyOn = phones.Count > 0;
        _hotkey?.Set(hotkeyOn);
        // Three texts: off with no phones, taken when registration failed, on otherwise. If no
        // tray has been attached, _hotkey is null, the comparison is false, and "on" is shown.
        HotkeyBody.Text = !hotkeyOn ? L.Get("Hotkey_Off")
            : _hotkey?.Registered == false ? L.Get("Hotkey_Taken") : L.Get("Hotkey_On");

        // ---------- advanced
        AdvancedSub.Text = _svc.Choice.Route switch
        {
            MicRoute.MicDock => L.Format("Adv_SubRoute", _svc.Choice.AppMicName),
            MicRoute.VbCable => L.Format("Adv_SubRoute", _svc.Choice.AppMicName),
            MicRoute.Fallback => L.Format("Adv_SubFallback", _svc.Choice.RenderName),
            _ => L.Get("Adv_SubNone"),
        };
        // A recorded output error takes precedence over the current device name.
        OutputNote.Text = _svc.Output.LastError is { } err ? L.Format("Adv_OutputError", err)
            : _svc.Output.DeviceName is { } dev ? L.Format("Adv_OutputNow", dev) : L.Get("Adv_OutputNone");
        RefreshUsb();

        // ---------- window title & tray
        _svc.Link.PairingWindowOpen = _pairOpen || _request is not null || App.PairingAlwaysOpen;
        Title = st.Lamp == LampState.OnAir ? L.Format("Window_TitleLive", st.Title) : "MicDock";
        _tray?.Refresh();

        // Tick calls Refresh only if _lamp differs. ApplyLamp has just set _lamp, so this nested
        // Tick does not recurse unless the state changed between the two snapshots.
        Tick();   // refresh the label/date immediately rather than on the next 66 ms tick
    }

    /// <summary>
    /// Texts are written on every call. The brushes and glow are reapplied only when the state
    /// differs from _lamp.
    /// </summary>
    void ApplyLamp(MicStatus st)
    {
        LampLabel.Text = st.Label;
        LampTitle.Text = st.Title;
        LampSub.Text = st.Subtitle;
        if (_lamp == st.Lamp) return;
        _lamp = st.Lamp;

        switch (st.Lamp)
        {
            case LampState.OnAir:
                LampPill.Background = LampPill.BorderBrush = (Brush)FindResource("OnAirBrush");
                // White at alpha 0xDD (about 87%) for the small label on the red pill.
                LampLabel.Foreground = new SolidColorBrush(Color.FromArgb(0xDD, 0xFF, 0xFF, 0xFF));
                LampTitle.Foreground = LampSub.Foreground = System.Windows.Media.Brushes.White;
                LampGlow.Color = ((SolidColorBrush)FindResource("OnAirBrush")).Color;
                LampGlow.Opacity = 0.75;
                break;
            case LampState.Muted:
                LampPill.Background = LampPill.BorderBrush = (Brush)FindResource("AmberBrush");
                // Dark text on amber for contrast. The same RGB is used for the dark modules of
                // the QR code.
                var dark = new SolidColorBrush(Color.FromRgb(0x1D, 0x1B, 0x19));
                LampLabel.Foreground = LampTitle.Foreground = LampSub.Foreground = dark;
                LampGlow.Color = ((SolidColorBrush)FindResource("AmberBrush")).Color;
                LampGlow.Opacity = 0.5;
                break;
            // Reconnecting keeps a red outline on a neutral surface, with no glow.
            case LampState.Reconnecting:
                LampPill.Background = (Brush)FindResource("SurfaceBrush");
                LampPill.BorderBrush = (Brush)FindResource("OnAirBrush");
                LampLabel.Foreground = (Brush)FindResource("MutedBrush");
                LampTitle.Foreground = (Brush)FindResource("InkBrush");
                LampSub.Foreground = (Brush)FindResource("MutedBrush");
                LampGlow.Opacity = 0;
                break;
            default:
                LampPill.Background = (Brush)FindResource("LampOffBgBrush");
                LampPill.BorderBrush = (Brush)FindResource("LineBrush");
                LampLabel.Foreground = (Brush)FindResource("MutedBrush");
                LampTitle.Foreground = (Brush)FindResource("InkBrush");
                LampSub.Foreground = (Brush)FindResource("MutedBrush");
                LampGlow.Opacity = 0;
                break;
        }
    }

    void Tick()
    {
        // Tick takes its own snapshot, so the level and subtitle follow the stream between full
        // refreshes.
        var st = MicStatus.From(_svc);
        var live = st.Lamp == LampState.OnAir;

        // ---------- the level number is always on screen; the lamp only repaints on a state
        //            change, so the number has to update on its own
        var db = live && st.Active is { } a ? a.LevelDb : -90;
        // The ASCII hyphen becomes a true minus sign; for example -12.4 shows as "−12 dB". When
        // not live, an em dash is shown.
        LevelText.Text = live ? db <= -89 ? "−∞ dB" : $"{(int)Math.Round(db)} dB".Replace('-', '−') : "—";

        // ---------- which segments are lit
        var lit = live ? (int)Math.Clamp(Math.Round((db + 60f) / 60f * Segments), 0, Segments) : 0;
        var green  = (Brush)FindResource("OkBrush");
        var amber  = (Brush)FindResource("AmberBrush");
        var red    = (Brush)FindResource("OnAirBrush");
        var unlit  = (Brush)FindResource("MeterOffBrush");
        for (var i = 0; i < Segments; i++)
            _segs[i].Background = i >= lit ? unlit : i < 16 ? green : i < 21 ? amber : red;

        // ---------- the subtitle changes while a phone is active
        if (st.Active is not null) LampSub.Text = st.Subtitle;

        // ---------- a stream may have started or stopped between refreshes; pick up the new state
        if (_lamp != st.Lamp) Refresh();
    }

    // ---------------------------------------------------------------- apps & mic

    void RefreshApps()
    {
        var c = _svc.Choice;
        // Exactly one of the two panels is visible, depending on whether a virtual mic exists.
        var ready = c.HasVirtualMic;
        MicReadyPanel.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        MicMissingPanel.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;

        if (ready)
        {
            MicName.Text = c.AppMicName;
            var def = _svc.IsDefaultMic;
            MicBody.Text = def ? L.Get("Apps_IsDefault") : L.Get("Apps_Body");
            MakeDefaultButton.Visibility = def ? Visibility.Collapsed : Visibility.Visible;
        }
        else
        {
            // On the fallback route the missing-mic text names the render device in use.
            MissingBody.Text = c.Route == MicRoute.Fallback
                ? L.Format("Apps_MissingFallback", c.RenderName)
                : L.Get("Apps_MissingBody");
        }
    }

    // ---------------------------------------------------------------- phones

    void RefreshPhones(MicStatus st)
    {
        // Rows are rebuilt from scratch on every refresh, so each button closure captures the
        // phone as it was at this refresh.
        PhonesPanel.Children.Clear();
        // HashSet.Add returns false for an id already present. The Where filters below use this to
        // skip duplicates and record new ids in one step.
        var shown = new HashSet<string>();

        // A phone that left a moment ago appears in both lists until the next tick; show it
        // once, above the greyed "not around right now", not twice.
        foreach (var p in _svc.Voice.Phones)
        {
            shown.Add(p.Id);
            // Two facts, not one ambiguous word: whether the phone is in a call, whether its
            // microphone is being heard. They are not the same thing, and neither is "On air".
            var state = p.Live && p.MicChannelOpen
                ? L.Get(p.Muted ? "Phone_Muted" : "Phone_Live")
                : L.Get("Phone_Connected");
            var btn = new Button { Style = (Style)FindResource("OutlineButton"), Content = new TextBlock
            {
                Text = L.Get(p.Muted ? "Phone_Unmute" : "Phone_Mute"),
            }, MinWidth = 72 };
            // The new mute value is taken from p.Muted as captured when the row was built.
            btn.Click += async (_, _) =>
            {
                try { await _svc.Voice.SetMutedAsync(p, !p.Muted); }
                catch (Exception e) { PhoneLinkLog.Error("ui mute", e); }
            };
            // Icon colour: amber when live and muted, green when live, ink when connected but not
            // live.
            AddPhoneRow(p.Name, state + " · " + MicStatus.Route(p.Peer),
                        p.Live ? (p.Muted ? "AmberBrush" : "OkBrush") : "InkBrush", btn);
        }
        // A lost phone is shown only if its id was not already listed as connected.
        foreach (var l in _svc.Voice.Lost.Where(l => shown.Add(l.Id)))
            AddPhoneRow(l.Name, L.Get("Phone_Reconnecting"), "AmberBrush", null);

        // Pins are filtered by Fingerprint against the same set, so a pinned phone is hidden when
        // its fingerprint matches a phone or lost id added above.
        foreach (var p in _svc.Pins.All.Where(p => shown.Add(p.Fingerprint)))
        {
            var forget = new Button { Style = (Style)FindResource("LinkButton"), Content = new TextBlock
            {
                Text = L.Get("Phone_Forget"), Foreground = (Brush)FindResource("MutedBrush"),
            }, Padding = new Thickness(8, 6, 8, 6) };
            // The fingerprint is copied into a local so the click handler unpairs this pin.
            var fp = p.Fingerprint;
            forget.Click += (_, _) =>
            {
                // Unpair runs only after the user answers Yes.
                if (MessageBox.Show(this, L.Format("Phone_ForgetAsk", p.Name), "MicDock",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    _svc.Link.Unpair(fp);
            };
            AddPhoneRow(p.Name, L.Get("Phone_NotNearby"), "MutedBrush", forget);
        }

        // With no rows at all, a single placeholder row is shown.
        if (PhonesPanel.Children.Count == 0)
            AddPhoneRow(L.Get("Phone_NoneTitle"), L.Get("Phone_NoneSub"), "MutedBrush", null);
    }

    /// <summary>
    /// AddPhoneRow: the right-hand element is added first because a DockPanel docks children in
    /// order and the last child, the text, fills what is left. Each row is followed by a rule
    /// border, so the panel holds two children per row.
    /// </summary>
    void AddPhoneRow(string name, string sub, string iconBrush, FrameworkElement? right)
    {
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
        if (right is not null)
        {
            DockPanel.SetDock(right, Dock.Right);
            right.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(right);
        }
        row.Children.Add(new TextBlock
        {
            Text = "\uE8EA", Style = (Style)FindResource("Icon"), Width = 36,
            Foreground = (Brush)FindResource(iconBrush),
        });
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = name, Style = (Style)FindResource("Body") });
        text.Children.Add(new TextBlock { Text = sub, Style = (Style)FindResource("Small") });
        row.Children.Add(text);
        PhonesPanel.Children.Add(row);
        PhonesPanel.Children.Add(new Border
        {
            Style = (Style)FindResource("Rule"), Margin = new Thickness(0, 2, 0, 2),
        });
    }

    // ---------------------------------------------------------------- USB

    void RefreshUsb()
    {
        // Checks run in order: auto-forward off, then no usable adb, then device states.
        if (!_svc.Settings.UsbAutoForward) { UsbStatus.Text = L.Get("Usb_Off"); return; }
        var adb = _svc.Adb;
        if (adb is null || !adb.Available) { UsbStatus.Text = L.Get("Usb_NoAdb"); return; }
        var devs = adb.Devices;
        // Any forwarded device wins over an unauthorized one; otherwise no device is reported.
        UsbStatus.Text = devs.Any(d => d.Forwarded) ? L.Get("Usb_Found")
            : devs.Any(d => d.State == UsbDeviceState.Unauthorized) ? L.Get("Usb_Unauthorized")
            : L.Get("Usb_None");
    }

    /// <summary>
    /// FillOutputs: index 0 is Auto with an empty Tag. It stays selected when the saved device id
    /// matches no current render device.
    /// </summary>
    void FillOutputs()
    {
        // Clearing the list and setting SelectedIndex both raise SelectionChanged; the flag keeps
        // those from calling SetOutputDevice.
        _fillingOutputs = true;
        OutputCombo.Items.Clear();
        OutputCombo.Items.Add(new ComboBoxItem { Content = L.Get("Adv_OutputAuto"), Tag = "" });
        var sel = 0;
        foreach (var d in SoundDevices.RenderDevices())
        {
            OutputCombo.Items.Add(new ComboBoxItem { Content = d.Name, Tag = d.Id });
            if (d.Id == _svc.Settings.OutputDeviceId) sel = OutputCombo.Items.Count - 1;
        }
        OutputCombo.SelectedIndex = sel;
        _fillingOutputs = false;
    }

    // ---------------------------------------------------------------- pairing

    void OnAddPhone(object sender, RoutedEventArgs e)
    {
        // Any previous pairing result is hidden when the user starts again.
        _pairOpen = true;
        PairResult.Visibility = Visibility.Collapsed;
        ShowOverlay();
    }

    /// <summary>
    /// The overlay shows while the user has it open or a request is pending. The code panel
    /// replaces the QR panel while a request is pending. Refresh then republishes
    /// PairingWindowOpen.
    /// </summary>
    void ShowOverlay()
    {
        var code = _request is not null;
        Overlay.Visibility = _pairOpen || code ? Visibility.Visible : Visibility.Collapsed;
        CodePanel.Visibility = code ? Visibility.Visible : Visibility.Collapsed;
        PairPanel.Visibility = code ? Visibility.Collapsed : Visibility.Visible;
        RefreshPair();
        Refresh();
    }

    void RefreshPair()
    {
        PairBody.Text = L.Format("Pair_Body", _svc.PcName);
        // The body text is always updated, but the QR is only drawn while the QR panel is actually
        // visible.
        if (Overlay.Visibility != Visibility.Visible || PairPanel.Visibility != Visibility.Visible) return;
        var inv = _svc.Link.CurrentInvite;
        if (_qrFor != inv.Uri) { _qrFor = inv.Uri; QrImage.Source = MakeQr(inv.Uri); }
    }

    void OnPairingRequested(PairingRequest r)
    {
        // A request is refused when pairing is closed or another is already pending.
        if (!_svc.Link.PairingWindowOpen || _request is not null) { r.Cancel(); return; }
        _request = r; _requestFp = r.Fingerprint; _requestCode = r.Code;
        CodeText.Text = r.DisplayCode;
        CodeCheck.Text = L.Format("Code_Check", r.DeviceName);
        CodeHint.Text = L.Get("Code_Hint");
        CodeYes.Visibility = Visibility.Visible;
        ShowAndActivate();
        ShowOverlay();
    }

    void OnPairingFinished(PairingRequest r)
    {
        // A finish for a request other than the pending one is ignored. With none pending, its
        // outcome is still shown.
        if (_request is not null && _request != r) return;
        _request = null; _requestFp = null; _requestCode = null;
        var text = r.Outcome switch
        {
            PairingOutcome.Paired => L.Format("Pair_Done", r.DeviceName),
            PairingOutcome.Rejected => L.Get("Pair_Mismatch"),
            PairingOutcome.CancelledOnPc => null,
            _ => L.Get("Pair_Rejected"),
        };
        // Paired closes the overlay. A failure keeps it open to show the message. CancelledOnPc
        // has no text and leaves _pairOpen unchanged.
        if (r.Outcome == PairingOutcome.Paired) _pairOpen = false;
        else if (text is not null) _pairOpen = true;
        PairResult.Text = text ?? "";
        PairResult.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        ShowOverlay();
    }

    void OnCodeYes(object sender, RoutedEventArgs e)
    {
        if (_request is null || _requestFp is null || _requestCode is null) return;
        // Approve with the fingerprint and code that were on screen when the prompt was shown.
        if (!_request.Approve(_requestFp, _requestCode)) return;
        if (_request.Outcome is null)
        {
            CodeHint.Text = L.Get("Code_ConfirmOnPhone");
            CodeYes.Visibility = Visibility.Collapsed;
        }
    }

    void OnCodeNo(object sender, RoutedEventArgs e) => _request?.Cancel();

    void OnClosePair(object sender, RoutedEventArgs e)
    {
        // Invalidating the invite makes the shown QR useless after the overlay closes.
        _svc.Link.InvalidateInvite();   // a code left on screen is an open door
        _pairOpen = false;
        ShowOverlay();
    }

    /// <summary>
    /// Renders the text as a QR code at error correction M and 8 pixels per module, dark on white,
    /// as PNG bytes. OnLoad reads the stream fully at EndInit, and Freeze makes the image immutable
    /// and usable from any thread.
    /// </summary>
    static System.Windows.Media.Imaging.BitmapImage MakeQr(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(8, new byte[] { 0x1D, 0x1B, 0x19 }, new byte[] { 0xFF, 0xFF, 0xFF }, false);
        var img = new System.Windows.Media.Imaging.BitmapImage();
        img.BeginInit();
        img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(png);
        img.EndInit();
        img.Freeze();
        return img;
    }

    // ---------------------------------------------------------------- actions

    void OnPhoneLost(LostPhone l)
    {
        // Only phones that were live when lost raise a toast.
        if (!l.WasLive) return;
        _tray?.Toast(L.Format("Toast_LostTitle", l.Name), L.Get("Toast_LostBody"));
    }

    void OnMakeDefault(object sender, RoutedEventArgs e)
    {
        SoundDevices.MakeDefaultCapture(_svc.Choice.CaptureId);
        // The stored default-mic state is refreshed before redrawing, so the "make default" button
        // hides.
        _svc.RefreshDefaultMicState();
        Refresh();
    }

    void OnOpenSound(object sender, RoutedEventArgs e) => SoundDevices.OpenSoundSettings();

    /// <summary>
    /// The button is disabled and its content shows the install stage. The finally block restores
    /// it and re-probes output on a worker thread before redrawing, whether the install succeeded
    /// or threw.
    /// </summary>
    async void OnInstallCable(object sender, RoutedEventArgs e)
    {
        var btn = (Button)sender;
        var orig = btn.Content; btn.IsEnabled = false;
        try
        {
            var r = await CableInstaller.DownloadAndRunOfficialInstallerAsync(stage =>
                Dispatcher.BeginInvoke(() => btn.Content = stage == "running" ? L.Get("Apps_InstallRunning") : L.Get("Apps_Installing")));
            // Only these three outcomes warn the user. Detail falls back to the outcome's name.
            if (r.Outcome is CableInstallOutcome.TimedOutWaitingForDevice or CableInstallOutcome.LaunchFailed or CableInstallOutcome.CancelledByUser)
                MessageBox.Show(this, L.Format("Apps_InstallFailed", r.Detail ?? r.Outcome.ToString()), "MicDock",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex) { PhoneLinkLog.Error("install cable ui", ex); }
        finally { btn.Content = orig; btn.IsEnabled = true; await Task.Run(() => _svc.RefreshOutput(true)); Refresh(); }
    }

    void OnToggleAdvanced(object sender, RoutedEventArgs e)
    {
        // Opening the panel re-enumerates render devices, so devices added since the last open
        // appear.
        var open = AdvancedPanel.Visibility != Visibility.Visible;
        AdvancedPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        AdvancedChevron.Text = open ? "\uE70E" : "\uE70D";
        if (open) FillOutputs();
    }

    void OnOutputChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingOutputs || OutputCombo.SelectedItem is not ComboBoxItem item) return;
        // The Auto item passes an empty string as its Tag.
        _svc.SetOutputDevice(item.Tag as string);
    }

    void OnUsbToggled(object sender, RoutedEventArgs e) => _svc.SetUsbAutoForward(UsbSwitch.IsChecked == true);

    void OnAiToggled(object sender, RoutedEventArgs e) => _ = _svc.Voice.SetAiAsync(AiSwitch.IsChecked == true);

    void OnSpeakerToggled(object sender, RoutedEventArgs e) => _ = _svc.Voice.SetSpeakerAsync(SpeakerSwitch.IsChecked == true);

    void OnCopyReport(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw; the error is logged and the "copied" text is not shown.
        try { Clipboard.SetText(_svc.BuildSupportReport()); CopyReportText.Text = L.Get("Adv_Copied"); }
        catch (Exception ex) { PhoneLinkLog.Error("clipboard", ex); }
    }

    // ---------------------------------------------------------------- window plumbing

    public void ShowAndActivate()
    {
        if (!IsVisible) Show();
        // A minimized window is restored before activation so it actually comes to the front.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing only hides the window, so the service and tray keep running.
        e.Cancel = true;   // X puts us in the tray; MicDock never leaves unless the user asks
        Hide();
        // The tray hint is shown once. The flag is saved before the toast so it is not repeated on
        // later starts.
        if (!_svc.Settings.TrayHintShown)
        {
            _svc.Settings.TrayHintShown = true;
            _svc.SaveSettings();
            _tray?.Toast("MicDock", L.Get("Tray_StillRunning"));
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ApplyChrome();
    }

    /// <summary>
    /// Chrome that belongs to the window, not the XAML: the icon is read by the taskbar and
    /// Alt-Tab, and DWM draws the caption. Both have to be set from code in order to track the theme.
    /// </summary>
    void ApplyChrome()
    {
        // GetHicon creates an unmanaged icon handle; the finally block releases it once the
        // BitmapSource has been built from it.
        using (var bmp = LampIcons.LampBitmap(LampState.OnAir, App.Current.IsDark, 32))
        {
            var h = bmp.GetHicon();
            try
            {
                Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    h, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            finally { DestroyIcon(h); }
        }

        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // ApplyChrome can run on a theme change before the window has a handle. The DWM part is
        // then skipped, and OnSourceInitialized applies it later.
        if (hwnd == IntPtr.Zero) return;

        var dark = App.Current.IsDark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));

        // Caption colours #141312 and #F2EFEB. DWM takes a COLORREF, which is BGR.
        var caption = App.Current.IsDark ? 0x121314 : 0xEBEFF2;
        DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref caption, sizeof(int));
    }

    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    const int DWMWA_CAPTION_COLOR = 35;

    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool DestroyIcon(IntPtr hIcon);
}
