using System.Globalization;
using System.Resources;

namespace MicDock.Host.Resources;

/// <summary>
/// The words on screen, from Strings.resx, in <see cref="Culture"/>. A key with no text comes
/// back as the key itself, so a gap shows up on screen instead of ending the app.
/// </summary>
public static class L
{
    private static readonly ResourceManager Strings = new("MicDock.Host.Resources.Strings", typeof(L).Assembly);

    /// <summary>The language the strings are looked up in: the Windows display language unless
    /// <c>--lang</c> or the settings name another.</summary>
    public static CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;

    /// <summary>True when the strings on screen are in a language written right to left; the
    /// window then mirrors itself. English shown on a right-to-left Windows stays left to right.</summary>
    public static bool IsRightToLeft
    {
        get
        {
            for (var c = Culture; !c.Equals(CultureInfo.InvariantCulture); c = c.Parent)
                if (Strings.GetResourceSet(c, createIfNotExists: true, tryParents: false) is not null)
                    return c.TextInfo.IsRightToLeft;
            return false;
        }
    }

    public static string Get(string key) => Strings.GetString(key, Culture) ?? key;

    /// <summary>The text of <paramref name="key"/> with its <c>{0}</c>-style holes filled in.</summary>
    public static string Format(string key, params object?[] args) => string.Format(Culture, Get(key), args);
}
