/*
 * Checks that AppSettings values survive a save and a fresh load, and that a missing or malformed
 * settings file loads as defaults. Each test points AppSettings.Directory at its own temporary
 * folder in the constructor and restores the previous folder and deletes the temporary one in
 * Dispose.
 */
using MicDock.Host.Services;

namespace MicDock.Host.Tests;

/// <summary>AppSettings.Directory is process-wide: tests that set it (or start a
/// MicDockService with a profile) belong to this collection.</summary>
[Collection("AppSettings")]
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// A fresh folder name per test instance, so tests never see each other's settings files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "micdock-settings-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor body changes it, so Dispose can put it back.
    /// </summary>
    private readonly string _was = AppSettings.Directory;

    public SettingsTests() => AppSettings.Directory = _dir;

    public void Dispose()
    {
        AppSettings.Directory = _was;
        // The folder may never have been created when a test only loaded.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void SavedSettingsComeBackInANewLoad()
    {
        var s = AppSettings.Load();
        s.OutputDeviceId = "{0.0.0.00000000}.{cable}";
        // Flipped from whatever the default is, so the check proves the saved value is read back.
        s.UsbAutoForward = !s.UsbAutoForward;
        s.Language = "fr";
        s.Theme = "dark";
        s.StartWithWindows = true;
        s.TrayHintShown = true;
        s.Save();

        var back = AppSettings.Load();
        Assert.Equal(s.OutputDeviceId, back.OutputDeviceId);
        Assert.Equal(s.UsbAutoForward, back.UsbAutoForward);
        Assert.Equal("fr", back.Language);
        Assert.True(back.IsDark());
        Assert.True(back.StartWithWindows);
        Assert.True(back.TrayHintShown);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void MissingOrGarbledFileGivesDefaults(string? content)
    {
        // Null content means no settings file at all.
        if (content is not null)
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "settings.json"), content);
        }
        var s = AppSettings.Load();
        Assert.Equal("", s.OutputDeviceId);
        Assert.True(s.UsbAutoForward);
        Assert.Null(s.Theme);
        Assert.False(s.TrayHintShown);
    }
}
