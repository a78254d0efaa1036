/*
 * Tests AdbReverseHelper against the stub adb script in the solution's stubs folder, placed first
 * on PATH. The stub keeps its device list and reverse rules as files in a temporary directory
 * named by ADB_STUB_DIR. Each test writes the devices file, starts the helper, polls its Devices
 * until the expected state appears, then reads the reverse file to see which rules exist. PATH and
 * ADB_STUB_DIR are process-wide, so the collection definition runs these tests one at a time, and
 * each test instance restores both variables and deletes its directory when disposed.
 */
using PhoneLink.Core;

namespace PhoneLink.Core.Tests;

/// <summary>The adb tests change PATH and ADB_STUB_DIR, which are process-wide.</summary>
[CollectionDefinition(nameof(AdbStubCollection), DisableParallelization = true)]
public sealed class AdbStubCollection;

/// <summary>
/// <see cref="AdbReverseHelper"/> against <c>stubs/adb</c>, first on PATH, with the devices and
/// reverse rules in a temporary ADB_STUB_DIR.
/// </summary>
[Collection(nameof(AdbStubCollection))]
public sealed class AdbReverseHelperTests : IDisposable
{
    /// <summary>
    /// The helper gets the PC port in its constructor and the phone port as a property, and rules
    /// read back as "tcp:PhonePort tcp:PcPort".
    /// </summary>
    private const int PcPort = 47641, PhonePort = 47640;
    /// <summary>
    /// Captured at construction so Dispose can restore PATH, including after the test that replaces
    /// PATH entirely.
    /// </summary>
    private readonly string? _oldPath = Environment.GetEnvironmentVariable("PATH");
    private readonly string _dir = Directory.CreateTempSubdirectory("adbstub").FullName;

    public AdbReverseHelperTests()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "MicDock.sln"))) root = root.Parent!;
        // Prepending puts the stub ahead of any real adb further along PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs") + Path.PathSeparator + _oldPath);
        Environment.SetEnvironmentVariable("ADB_STUB_DIR", _dir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _oldPath);
        Environment.SetEnvironmentVariable("ADB_STUB_DIR", null);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task ReadyDeviceIsForwarded_UnauthorizedIsNot_DisposeRemovesTheRule()
    {
        // Each line is "SERIAL STATE": one ready device and one unauthorized one.
        SetDevices("R1 device", "U1 unauthorized");
        using var helper = new AdbReverseHelper(PcPort) { PhonePort = PhonePort };
        Assert.True(helper.Available);
        helper.Start();
        // Scanning and forwarding run in the background after Start, so the test polls until both
        // devices are listed and the first is forwarded.
        Assert.True(await WaitFor(() => helper.Devices.Count == 2 && helper.Devices[0].Forwarded));

        Assert.Equal(new UsbDevice("R1", UsbDeviceState.Ready, "device", true), helper.Devices[0]);
        Assert.Equal(new UsbDevice("U1", UsbDeviceState.Unauthorized, "unauthorized", false), helper.Devices[1]);
        // Only the ready device has a rule, and the unauthorized one has none.
        Assert.Equal([$"R1 tcp:{PhonePort} tcp:{PcPort}"], Rules());

        // Explicit Dispose checks rule removal while the test can still read the file; the using
        // declaration disposes the helper a second time at the end.
        helper.Dispose();
        Assert.Empty(Rules());
    }

    [Fact]
    public async Task OnlySerialLeavesOtherDevicesAlone()
    {
        SetDevices("A1 device", "B2 device");
        using var helper = new AdbReverseHelper(PcPort) { PhonePort = PhonePort, OnlySerial = "B2" };
        helper.Start();
        Assert.True(await WaitFor(() => helper.Devices.Any(d => d.Serial == "B2" && d.Forwarded)));

        // A1 is still listed, but OnlySerial keeps it from being forwarded.
        Assert.False(helper.Devices.Single(d => d.Serial == "A1").Forwarded);
        Assert.Equal([$"B2 tcp:{PhonePort} tcp:{PcPort}"], Rules());
    }

    [Fact]
    public async Task DevicesChangedFiresWhenADeviceAppears()
    {
        using var helper = new AdbReverseHelper(PcPort) { PhonePort = PhonePort };
        var appeared = new TaskCompletionSource<IReadOnlyList<UsbDevice>>(TaskCreationOptions.RunContinuationsAsynchronously);
        helper.DevicesChanged += list => { if (list.Any(d => d.Serial == "P1")) appeared.TrySetResult(list); };
        helper.Start();
        // The stand-in creates its files when it first runs: then the first scan has seen no device.
        Assert.True(await WaitFor(() => File.Exists(Path.Combine(_dir, "devices"))), "no first scan");
        Assert.Empty(helper.Devices);

        SetDevices("P1 device");
        var list = await appeared.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(UsbDeviceState.Ready, Assert.Single(list).State);
    }

    [Fact]
    public void WithoutAdbOnPathItIsNotAvailable()
    {
        // PATH holds only the empty temp directory, so no adb can be found; the test instance's
        // Dispose restores the old PATH.
        Environment.SetEnvironmentVariable("PATH", _dir);
        using var helper = new AdbReverseHelper(PcPort);
        Assert.False(helper.Available);
        Assert.Null(helper.AdbPath);
    }

    private void SetDevices(params string[] lines) =>
        File.WriteAllLines(Path.Combine(_dir, "devices"), lines);

    private static async Task<bool> WaitFor(Func<bool> condition)
    {
        // Polls every 50 ms for up to 10 seconds and returns false instead of throwing, so the
        // caller's Assert.True reports the timeout.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            await Task.Delay(50);
        }
        return true;
    }

    /// <summary>The reverse rules the stand-in keeps, one "SERIAL tcp:REMOTE tcp:LOCAL" each.</summary>
    private string[] Rules() => File.ReadAllLines(Path.Combine(_dir, "reverse"));
}
