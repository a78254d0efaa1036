using MicDock.Host.Services;
using Drawing = System.Drawing;

namespace MicDock.Host.Views;

/// <summary>The lamp as a small round picture, for the tray icon and the window's icon.</summary>
public static class LampIcons
{
    /// <summary>
    /// A round lamp in the state's colour: red on air, amber muted, a red ring while reconnecting,
    /// grey off air. <paramref name="dark"/> takes the dark tokens' colours, which stand out on a
    /// dark taskbar. The caller disposes the bitmap.
    /// </summary>
    public static Drawing.Bitmap LampBitmap(LampState state, bool dark, int size)
    {
        // The same colours as OnAirBrush, AmberBrush and MutedBrush in Themes/Tokens.*.xaml.
        var red = dark ? Drawing.Color.FromArgb(0xF0, 0x44, 0x38) : Drawing.Color.FromArgb(0xD9, 0x2D, 0x20);
        var amber = dark ? Drawing.Color.FromArgb(0xF5, 0xB8, 0x3D) : Drawing.Color.FromArgb(0xE8, 0xA3, 0x17);
        var grey = dark ? Drawing.Color.FromArgb(0x9C, 0x96, 0x8F) : Drawing.Color.FromArgb(0x6B, 0x66, 0x60);

        var bmp = new Drawing.Bitmap(size, size, Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Drawing.Graphics.FromImage(bmp);
        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // A margin of one eighth leaves room for the smoothed edge.
        var m = size / 8f;
        if (state == LampState.Reconnecting)
        {
            var w = Math.Max(1.5f, size / 8f);
            using var pen = new Drawing.Pen(red, w);
            g.DrawEllipse(pen, m + w / 2, m + w / 2, size - 2 * m - w, size - 2 * m - w);
        }
        else
        {
            using var brush = new Drawing.SolidBrush(state switch
            {
                LampState.OnAir => red,
                LampState.Muted => amber,
                _ => grey,
            });
            g.FillEllipse(brush, m, m, size - 2 * m, size - 2 * m);
        }
        return bmp;
    }
}
