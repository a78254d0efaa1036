using System.Runtime.InteropServices;
using MicDock.Host.Resources;
using MicDock.Host.Services;
using PhoneLink.Core;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace MicDock.Host.Views;

/// <summary>
/// MicDock in the notification area: the lamp as the icon, the status as its tooltip, toasts
/// as balloons, and a menu that opens the window, mutes every phone or quits.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly MicDockService _svc;
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ContextMenuStrip _menu = new();
    private IntPtr _hicon;
    private (LampState Lamp, bool Dark)? _drawn;
    private bool _disposed;

    public TrayIcon(MicDockService svc, MainWindow win)
    {
        _svc = svc;
        var open = _menu.Items.Add(L.Get("Tray_Open"), null, (_, _) => win.ShowAndActivate());
        open.Font = new Drawing.Font(open.Font, Drawing.FontStyle.Bold);   // what a double-click does
        var mute = _menu.Items.Add(L.Get("Tray_Mute"), null, async (_, _) =>
        {
            try { await svc.Voice.ToggleMuteAllAsync(); }
            catch (Exception e) { PhoneLinkLog.Error("tray mute", e); }
        });
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add(L.Get("Tray_Quit"), null, async (_, _) =>
        {
            // Quitting disposes this menu; let its click finish first.
            await Task.Yield();
            await App.Current.QuitAsync();
        });
        _menu.Opening += (_, _) => mute.Enabled = svc.Voice.Phones.Count > 0;

        _icon = new Forms.NotifyIcon { ContextMenuStrip = _menu, Text = "MicDock" };
        _icon.DoubleClick += (_, _) => win.ShowAndActivate();
        Refresh();
        _icon.Visible = true;
    }

    /// <summary>Shows a balloon from the icon.</summary>
    public void Toast(string title, string body) => _icon.ShowBalloonTip(5000, title, body, Forms.ToolTipIcon.None);

    /// <summary>Brings the tooltip and the lamp up to date; the icon is redrawn only when its look
    /// changes. Does nothing once disposed: the window still calls it while the app quits.</summary>
    public void Refresh()
    {
        if (_disposed) return;
        var st = MicStatus.From(_svc);
        var tip = "MicDock · " + st.Title;
        _icon.Text = tip.Length <= 127 ? tip : tip[..127];   // the shell's limit

        var look = (st.Lamp, App.Current.IsDark);
        if (_drawn == look) return;
        _drawn = look;
        using var bmp = LampIcons.LampBitmap(look.Lamp, look.IsDark, Forms.SystemInformation.SmallIconSize.Width);
        var old = _hicon;
        _hicon = bmp.GetHicon();
        _icon.Icon = Drawing.Icon.FromHandle(_hicon);
        if (old != IntPtr.Zero) DestroyIcon(old);
    }

    public void Dispose()
    {
        _disposed = true;
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        if (_hicon != IntPtr.Zero) DestroyIcon(_hicon);
        _hicon = IntPtr.Zero;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
