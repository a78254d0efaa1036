using System.Runtime.InteropServices;
using System.Windows.Interop;
using PhoneLink.Core;

namespace MicDock.Host.Services;

/// <summary>
/// One global key: Ctrl+Alt+M toggles the call. The service owns it
/// because the whole point is pausing without opening anything.
///
/// RegisterHotKey needs a window, so this keeps a message-only HwndSource alive for its lifetime.
/// </summary>
public sealed class MuteHotkey : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// The id only has to match between RegisterHotKey, UnregisterHotKey and the WM_HOTKEY check.
    /// </summary>
    private const int Id = 0x4D44;
    /// <summary>
    /// MOD_NOREPEAT keeps a held key from toggling over and over through auto-repeat.
    /// </summary>
    private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_NOREPEAT = 0x4000;
    private const uint VK_M = 0x4D;

    private readonly HwndSource _src;
    private readonly Action _onPressed;

    public MuteHotkey(Action onPressed)
    {
        _onPressed = onPressed;
        _src = new HwndSource(new HwndSourceParameters("MicDockHotkey")
        { Width = 0, Height = 0, WindowStyle = 0, ParentWindow = new IntPtr(-3) }); // HWND_MESSAGE
        _src.AddHook(Hook);
    }

    public bool Registered { get; private set; }

    /// <summary>Logs when the combination is already taken instead of failing silently.</summary>
    public void Set(bool on)
    {
        // Repeated calls with the same state do nothing, so a second registration never fails on
        // our own id.
        if (on == Registered) return;
        if (on)
        {
            Registered = RegisterHotKey(_src.Handle, Id, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, VK_M);
            if (!Registered) PhoneLinkLog.Warn("Ctrl+Alt+M is taken by another app");
        }
        else
        {
            UnregisterHotKey(_src.Handle, Id);
            Registered = false;
        }
    }

    private nint Hook(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        // Other hotkey ids on this window are left unhandled.
        if (msg == WM_HOTKEY && w.ToInt32() == Id) { handled = true; _onPressed(); }
        return 0;
    }

    /// <summary>
    /// The hotkey is unregistered before the window whose handle it was bound to is destroyed.
    /// </summary>
    public void Dispose() { Set(false); _src.Dispose(); }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
