/*
 * Keeps paired devices in memory, keyed by certificate fingerprint, and mirrors them to a JSON
 * file when a path is given. Reads take the in-process gate and reload the file only when its
 * last-write time differs from the one recorded at the last load or save. Every change follows the
 * same order: gate, then the named cross-process mutex, then reload, mutate and save. This lets
 * edits made by another process survive. With a null path the store is memory-only and no mutex is
 * used.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PhoneLink.Core;

public sealed record PinnedDevice
{
    public required string Fingerprint { get; init; }
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string App { get; set; } = "";
    public DateTimeOffset PairedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Persistent store of paired devices. Fingerprint-keyed; thread-safe.
/// Backed by a small JSON file (pins.json).
/// Cross-process access is serialized via a named mutex.
/// </summary>
public sealed class PinStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly object _gate = new();
    private readonly Dictionary<string, PinnedDevice> _pins = new(StringComparer.Ordinal);
    private readonly string? _path;
    private readonly string? _mutexName;
    private DateTime _loadedWriteUtc;

    public event Action? Changed;

    public PinStore(string? path)
    {
        _path = path;
        if (path is not null)
        {
            // The full, lower-cased path is hashed, and the first 16 hex characters (8 bytes) of
            // the SHA-256 become the mutex name. Any process naming the same file, even with a
            // relative path or different case, then shares one mutex.
            var norm = Path.GetFullPath(path).ToLowerInvariant();
            _mutexName = "Local\\PhoneLink.pins."
                         + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(norm)))[..16];
            WithCrossProcessLock(LoadLocked);
        }
    }

    public static PinStore OpenDefault() =>
        new(Path.Combine(DeviceIdentity.DefaultDirectory, "pins.json"));

    public bool IsPinned(string fingerprint)
    {
        lock (_gate) { ReloadIfChanged(); return _pins.ContainsKey(fingerprint); }
    }

    public PinnedDevice? Get(string fingerprint)
    {
        lock (_gate) { ReloadIfChanged(); return _pins.GetValueOrDefault(fingerprint); }
    }

    /// <summary>
    /// Returns a fresh list sorted by LastSeen, newest first, so callers can enumerate it without
    /// holding the gate.
    /// </summary>
    public IReadOnlyList<PinnedDevice> All { get { lock (_gate) { ReloadIfChanged(); return _pins.Values.OrderByDescending(p => p.LastSeen).ToList(); } } }

    public void Pin(PinnedDevice device)
    {
        lock (_gate)
        {
            WithCrossProcessLock(() =>
            {
                ReloadLocked();
                // An existing entry with the same fingerprint is replaced outright, including its
                // PairedAt.
                _pins[device.Fingerprint] = device;
                SaveLocked();
            });
        }
        // Raised after both locks are released. Unpin raises it only when an entry was removed,
        // and Touch never raises it.
        Changed?.Invoke();
    }

    public bool Unpin(string fingerprint)
    {
        var removed = false;
        lock (_gate)
        {
            WithCrossProcessLock(() =>
            {
                ReloadLocked();
                removed = _pins.Remove(fingerprint);
                if (removed) SaveLocked();
            });
        }
        if (removed) Changed?.Invoke();
        return removed;
    }

    public void Touch(string fingerprint, string? name = null)
    {
        lock (_gate)
        {
            WithCrossProcessLock(() =>
            {
                ReloadLocked();
                // An unknown fingerprint leaves the file untouched; nothing is saved.
                if (_pins.TryGetValue(fingerprint, out var p))
                {
                    p.LastSeen = DateTimeOffset.UtcNow;
                    if (!string.IsNullOrEmpty(name)) p.Name = name;
                    SaveLocked();
                }
            });
        }
    }

    private void ReloadIfChanged()
    {
        if (_path is null || !File.Exists(_path)) return;
        // Called while holding the gate. The mutex is taken only when the timestamp suggests
        // another writer changed the file.
        if (File.GetLastWriteTimeUtc(_path) != _loadedWriteUtc)
            WithCrossProcessLock(ReloadLocked);
    }

    private void ReloadLocked()
    {
        if (_path is null) return;
        // A deleted file empties the store and resets the timestamp, so a file that reappears
        // later is loaded in full.
        if (!File.Exists(_path)) { _pins.Clear(); _loadedWriteUtc = default; return; }
        // Checks the timestamp again under the mutex, because the file may already have been
        // reloaded between the first check and acquiring the lock.
        if (File.GetLastWriteTimeUtc(_path) == _loadedWriteUtc) return;
        LoadLocked();
    }

    private void LoadLocked()
    {
        if (_path is null || !File.Exists(_path)) return;
        try
        {
            // A JSON null becomes an empty list. If fingerprints repeat in the file, the later
            // entry wins.
            var list = JsonSerializer.Deserialize<List<PinnedDevice>>(File.ReadAllText(_path), Json) ?? [];
            _pins.Clear();
            foreach (var p in list) _pins[p.Fingerprint] = p;
            _loadedWriteUtc = File.GetLastWriteTimeUtc(_path);
        }
        catch (JsonException)
        {
            // Malformed JSON is kept aside as a .bad copy, and the current in-memory pins stay as
            // they are. The timestamp is not updated, so the next access tries to load again.
            File.Copy(_path, _path + ".bad", overwrite: true);
        }
        catch (IOException) { }
    }

    private void SaveLocked()
    {
        if (_path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        // The list is written to a temp file and then moved over the target, so readers see either
        // the old file or the new one, never a half-written one.
        File.WriteAllText(tmp, JsonSerializer.Serialize(_pins.Values.ToList(), Json));
        File.Move(tmp, _path, overwrite: true);
        // Recording our own write time stops the next read from reloading the file it just saved.
        _loadedWriteUtc = File.GetLastWriteTimeUtc(_path);
    }

    private void WithCrossProcessLock(Action action)
    {
        if (_mutexName is null) { action(); return; }
        using var mutex = new Mutex(false, _mutexName);
        var owned = false;
        try
        {
            // Waits up to 5 seconds. If the wait times out, the action still runs, but without the
            // mutex. An abandoned mutex, whose holder exited without releasing it, counts as
            // acquired.
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { owned = true; }
            action();
        }
        finally
        {
            // Released only when this thread actually owns it; releasing an unowned mutex would
            // throw.
            if (owned) mutex.ReleaseMutex();
        }
    }
}
