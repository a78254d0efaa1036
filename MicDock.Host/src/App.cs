/*
 * Runs the host as one instance per Windows session: a named mutex decides whether this process is
 * first, and a named auto-reset event lets a later launch ask the running one to show its window
 * before it shuts down. The first instance reads the command-line switches, starts MicDockService,
 * and applies language and theme from the switches or the saved settings. Unless headless, it then
 * builds the main window and tray icon and starts a background loop that answers show requests.
 * QuitAsync disposes the tray, hotkey and service and then shuts down. OnExit calls service
 * disposal again with a two-second limit and releases the mutex.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MicDock.Host.Resources;
using MicDock.Host.Services;
using MicDock.Host.Views;
using PhoneLink.Core;

namespace MicDock.Host;

public partial class App : Application
{
    private Mutex? _single;
    private EventWaitHandle? _showSignal;
    /// <summary>
    /// Makes QuitAsync run only once; a second call returns at once.
    /// </summary>
    private bool _quitting;

    public MicDockService Service { get; private set; } = null!;
    public TrayIcon Tray { get; private set; } = null!;
    public new static App Current => (App)Application.Current;

    /// <summary>Command-line switches, available to everyone.</summary>
    public static bool StartHidden, Headless, PairingAlwaysOpen;
    /// <summary>
    /// Null when --theme is absent or is neither "dark" nor "light", so the saved settings choose
    /// the theme.
    /// </summary>
    public static bool? ThemeOverride;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;

        StartHidden = args.Contains("--tray");
        Headless = args.Contains("--headless");
        PairingAlwaysOpen = args.Contains("--pairing-open");
        // Returns the token after the first occurrence of a switch: "--lang de" gives "de". It
        // returns null when the switch is missing or is the last argument.
        string? Arg(string n)
        {
            var i = Array.IndexOf(args, n);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
        ThemeOverride = Arg("--theme") switch
        {
            "dark" => true,
            "light" => false,
            _ => null,
        };

        // === Instance ===
        _single = new Mutex(true, @"Local\MicDock.Host.Instance", out bool first);
        // Auto-reset, so each Set wakes the waiting loop exactly once and the event clears itself
        // again.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\MicDock.Host.Show");
        // first is false when another process in this session already owns the mutex.
        if (!first)
        {
            _showSignal.Set();   // the user wants to see the settings of the service that is running
            Shutdown();
            return;
        }

        // === Single service ===
        Service = new MicDockService
        {
            LoopbackOnly = args.Contains("--loopback"),
            NoUsb = args.Contains("--no-usb"),
            AdbSerial = Arg("--adb-serial"),
            ProfileDir = Arg("--profile"),
            RecordPath = Arg("--record"),
        };
        // If startup fails, the error is logged and shown in a box only when a UI is allowed. The
        // service is disposed and the process exits with code 1.
        try { await Service.StartAsync(); }
        catch (Exception ex)
        {
            PhoneLinkLog.Error("start", ex);
            if (!Headless) MessageBox.Show(ex.Message, "MicDock", MessageBoxButton.OK, MessageBoxImage.Error);
            await Service.DisposeAsync();
            Shutdown(1);
            return;
        }

        // language
        var lang = Arg("--lang") ?? Service.Settings.Language;
        if (!string.IsNullOrEmpty(lang))
        {
            // An unknown culture name is ignored and the current culture is kept.
            try { L.Culture = new System.Globalization.CultureInfo(lang); } catch (System.Globalization.CultureNotFoundException) { }
        }
        // theme
        ApplyTheme(ThemeOverride ?? Service.Settings.IsDark());
        if (PairingAlwaysOpen) Service.Link.PairingWindowOpen = true;
        // autostart that the user turned on in settings
        try { Service.Settings.ApplyStartWithWindows(); } catch (Exception ex) { PhoneLinkLog.Error("autostart", ex); }
        // Only a positive whole number arms the timer. The continuation runs off the UI thread, so
        // QuitAsync is posted to the dispatcher.
        if (int.TryParse(Arg("--exit-after"), out var ea) && ea > 0)
        {
            // ends itself after N seconds
            _ = Task.Delay(TimeSpan.FromSeconds(ea)).ContinueWith(_ => Dispatcher.BeginInvoke(new Func<Task>(async () => await QuitAsync())));
        }

        if (Headless)
        {
            PhoneLinkLog.Info("Headless mode");
            // Returns before any window, tray or show-signal loop exists, so show requests from
            // later launches go unanswered.
            return;
        }

        var win = new MainWindow(Service);
        MainWindow = win;
        Tray = new TrayIcon(Service, win);
        win.AttachTray(Tray);
        if (!StartHidden)
        {
            win.Show();
        }

        var snap = Arg("--snapshot");
        if (snap is not null)
        {
            _ = SnapshotLoopAsync(win, snap);
        }

        // when another instance asks for the window, bring it to the front
        _ = Task.Run(() =>
        {
            // WaitOne blocks this pool thread with no timeout, so the loop never ends on its own.
            while (_showSignal.WaitOne())
            {
                Dispatcher.BeginInvoke(new Action(() => win.ShowAndActivate()));
            }
        });
    }

    /// <summary>Saves the window's content to a PNG every two seconds, once it has been laid out.</summary>
    private static async Task SnapshotLoopAsync(System.Windows.Window w, string file)
    {
        // Runs until the process ends, and each pass overwrites the same file.
        while (true)
        {
            await Task.Delay(2000);
            if (w.Content is not FrameworkElement fe) continue;
            if (!w.IsVisible)
            {
                // a hidden window gets no layout pass, so force one (otherwise the sizes stay at 0)
                fe.Measure(new System.Windows.Size(w.Width, w.Height - 32));
                fe.Arrange(new System.Windows.Rect(0, 0, w.Width, w.Height - 32));
                fe.UpdateLayout();
            }
            if (fe.ActualWidth < 1) continue;
            var dpi = VisualTreeHelper.GetDpi(fe);
            // The bitmap is sized in physical pixels: 400 units wide at a scale of 1.5 gives 600
            // pixels.
            var rtb = new RenderTargetBitmap((int)(fe.ActualWidth * dpi.DpiScaleX), (int)(fe.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            // DrawingVisual + VisualBrush: vector rendering, transparent areas (opacity masks) remain transparent
            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
            {
                var area = new Rect(0, 0, fe.ActualWidth, fe.ActualHeight);
                dc.DrawRectangle(w.Background ?? Brushes.White, null, area); // the window's background
                dc.DrawRectangle(new VisualBrush(fe) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = area, Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, area);
            }
            rtb.Render(vis);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            // A failed write is only logged, and the next pass tries again.
            try { using var fs = File.Create(file); enc.Save(fs); }
            catch (Exception ex) { PhoneLinkLog.Error("snapshot", ex); }
        }
    }

    /// <summary>Switches the theme by swapping the token dictionary (looked up dynamically by the XAML).</summary>
    public void ApplyTheme(bool dark)
    {
        // Replaces slot 0, so the token dictionary must stay the first merged dictionary.
        Resources.MergedDictionaries[0] = new ResourceDictionary { Source = new Uri(dark ? "Themes/Tokens.Dark.xaml" : "Themes/Tokens.Light.xaml", UriKind.Relative) };
        IsDark = dark;
        ThemeChanged?.Invoke(dark);
    }
    public bool IsDark { get; private set; }
    public event Action<bool>? ThemeChanged;

    public async Task QuitAsync()
    {
        if (_quitting) return;
        _quitting = true;
        PhoneLinkLog.Info("Quit");
        Tray?.Dispose();
        Tray = null!;
        (MainWindow as MainWindow)?.DisposeHotkey();
        await Service.DisposeAsync();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Service is null when startup stopped before creating it. The Wait caps exit at two
        // seconds, and any error is swallowed so the mutex is still released.
        try { Service?.DisposeAsync().AsTask().Wait(2000); } catch { }
        _single?.Dispose();
        base.OnExit(e);
    }
}
