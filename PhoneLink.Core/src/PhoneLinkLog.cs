namespace PhoneLink.Core;

/// <summary>
/// Process-wide log: one text file a day in the folder given to <see cref="Init"/>, and the debug
/// output. Safe to call before Init (then only the debug output gets the line); never throws.
/// </summary>
public static class PhoneLinkLog
{
    private static readonly object Gate = new();
    private static string? _dir;
    private static string _app = "PhoneLink";

    public static void Init(string appName, string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            lock (Gate) { _app = appName; _dir = dir; }
        }
        catch (Exception e) { System.Diagnostics.Debug.WriteLine("log init failed: " + e.Message); }
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string context, Exception e) => Write("ERROR", $"{context}: {e.GetType().Name}: {e.Message}");

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
        System.Diagnostics.Debug.WriteLine(line);
        try
        {
            lock (Gate)
            {
                if (_dir is null) return;
                File.AppendAllText(Path.Combine(_dir, $"{_app}-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
        catch { }
    }
}
